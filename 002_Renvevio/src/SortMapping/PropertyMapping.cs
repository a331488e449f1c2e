/*
 * Holds the shared base for sort-key tables. A subclass passes in a dictionary from request keys
 * to lists of entity properties. The base constructor keeps that same instance and then writes
 * fixed Id and Name entries into it, each mapping to the same-named property with Revert false.
 */
using System.Collections.Generic;
using Renvevio.Interfaces;

namespace Renvevio.SortMapping
{
    public abstract class PropertyMapping<TSource, TDestination> : IPropertyMapping
    {
        /// <summary>
        /// This is the dictionary instance the subclass built, exposed through a public getter.
        /// Anything that changes it changes later lookups for that mapping object.
        /// </summary>
        public Dictionary<string, List<MappedProperty>> MappingDictionary { get; }

        /// <summary>
        /// A null mapping throws on the first indexer assignment below.
        /// </summary>
        protected PropertyMapping(Dictionary<string, List<MappedProperty>> mapping)
        {
            MappingDictionary = mapping;
            // These assignments run after the subclass entries are stored, so they always win. A
            // subclass's own Id or Name entry, in any letter case its comparer treats as equal, is
            // replaced.
            MappingDictionary["Id"] = new List<MappedProperty>
                                      {
                                          new MappedProperty
                                          {
                                              Name = "Id",
                                              Revert = false
                                          }
                                      };
            MappingDictionary["Name"] = new List<MappedProperty>
                                      {
                                          new MappedProperty
                                          {
                                              Name = "Name",
                                              Revert = false
                                          }
                                      };
        }
    }
}
