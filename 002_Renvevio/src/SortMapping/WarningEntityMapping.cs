/*
 * Sets up the sort keys for warning records, pairing the short warning resource with the warning
 * entity. Name, State, CreateUser and CreateDate map to properties of the same name. The base
 * constructor adds Id and replaces Name with an equal entry, so five keys result.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class WarningEntityMapping : PropertyMapping<ShortWarningResource, WarningEntity>
    {
        public WarningEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Name"]=new List<MappedProperty>
                              {
                                  new MappedProperty
                                  {
                                      // The base constructor overwrites this entry with one that
                                      // has the same values.
                                      Name = "Name",
                                      Revert = false
                                  },
                              },
                       ["State"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "State",
                                         Revert = false
                                     },
                                 },
                       ["CreateUser"] = new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // Unlike the other tables, the key here is "CreateUser"
                                         // itself, not "Creator". A request sending "Creator"
                                         // finds no entry in this mapping.
                                         Name = "CreateUser",
                                         Revert = false
                                     },
                                 },
                       ["CreateDate"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                Name = "CreateDate",
                                                Revert = false
                                            },
                                        }
                   })
        {
        }
    }
}
