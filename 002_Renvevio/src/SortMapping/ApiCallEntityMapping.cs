/*
 * Sets up the sort keys accepted for API call records. Each key a caller may send is looked up
 * without regard to case and resolves to a list of entity property names, each with a Revert flag.
 * The base constructor then adds its own Id entry and replaces the Name entry given here, so the
 * final table holds Id, Name, State, Type, Method and RequestUri.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class ApiCallEntityMapping : PropertyMapping<ApiCallResource, ApiCallEntity>
    {
        /// <summary>
        /// The entries are indexer assignments rather than Add calls, so a second key that differs
        /// only in case would silently replace the first instead of throwing.
        /// </summary>
        public ApiCallEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Name"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // The base constructor overwrites this entry with one
                                         // that has the same property name and the same flag, so
                                         // the final table is unchanged by that step.
                                         Name = "Name",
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
                       ["Type"] =  new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Type",
                                          Revert = false
                                      }
                                  },
                       ["Method"] =new List<MappedProperty>
                                   {
                                       new MappedProperty
                                       {
                                           Name = "Method",
                                           Revert = false
                                       }
                                   },
                       ["RequestUri"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                // Every key in this table maps to a property of the
                                                // same name with Revert false; renaming an entity
                                                // property means changing only the Name value, not
                                                // the key callers use.
                                                Name = "RequestUri",
                                                Revert = false
                                            }
                                        }
                   })
        {
        }
    }
}
