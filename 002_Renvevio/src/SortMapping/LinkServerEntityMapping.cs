/*
 * Builds the fixed table of sort keys accepted for LinkServerResource and hands it to the
 * PropertyMapping base constructor for LinkedServerEntity. Each of the six keys maps to one
 * MappedProperty that has the same name and Revert set to false.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    /// <summary>
    /// All mapping data lives in the constructor call, so the class adds no members of its own.
    /// </summary>
    internal class LinkServerEntityMapping : PropertyMapping<LinkServerResource, LinkedServerEntity>
    {
        /// <summary>
        /// The table uses StringComparer.OrdinalIgnoreCase, so a requested key of "port" or "PORT"
        /// finds the "Port" entry. A key that is not listed finds no entry here.
        /// </summary>
        public LinkServerEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Id"]=new List<MappedProperty>
                              {
                                  new MappedProperty
                                  {
                                      // Each value is a list, so a key could expand to several
                                      // properties. Every list in this table holds exactly one
                                      // entry.
                                      Name = "Id",
                                      Revert = false
                                  },
                              },
                       ["NativeName"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // Revert is false for NativeName here, so this key
                                         // sorts in the same direction as the others.
                                         Name = "NativeName",
                                         Revert = false
                                     },
                                 },
                       ["Name"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // "Name" and "NativeName" are separate keys, and each one
                                         // targets only its own property.
                                         Name = "Name",
                                         Revert = false
                                     },
                                 },
                       ["Type"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Type",
                                          Revert = false
                                      },
                                  },
                       ["Server"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             Name = "Server",
                                             Revert = false
                                         }
                                     },
                       ["Port"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                // To make another field sortable, add a key here
                                                // with a matching MappedProperty list.
                                                Name = "Port",
                                                Revert = false
                                            }
                                        }
                   })
        {
        }
    }
}
