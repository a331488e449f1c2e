/*
 * Sets up the sort keys for list data specifications. Distinct, State and CreateDate map to
 * properties of the same name, and Creator maps to CreateUser. The base constructor adds Id and
 * Name, so six keys result, all matched without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    /// <summary>
    /// The type arguments pair the list resource with its entity; the keys themselves are plain
    /// strings checked against the dictionary.
    /// </summary>
    internal class DataSpecListEntityMapping : PropertyMapping<DataSpecListResource, DataSpecListEntity>
    {
        public DataSpecListEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Distinct"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Distinct",
                                         Revert = false
                                     },
                                 },
                       ["State"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "State",
                                          Revert = false
                                      },
                                  },
                       ["Creator"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // The key differs from the property name, so callers
                                             // send "Creator" and the entity side receives
                                             // "CreateUser".
                                             Name = "CreateUser",
                                             Revert = false
                                         }
                                     },
                       ["CreateDate"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                // This entry is the last key supplied here. The base
                                                // adds Id and Name after it, replacing any entry
                                                // under either key.
                                                Name = "CreateDate",
                                                Revert = false
                                            }
                                        }
                   })
        {
        }
    }
}
