/*
 * Sets up the sort keys for combo data specifications. SourceType, Distinct, Sort and CreateDate
 * map to properties of the same name. The key Creator maps to the CreateUser property, and the
 * base constructor adds Id and Name, which gives seven keys in all. Keys match without regard to
 * case, so "sourcetype" finds the same entry as "SourceType".
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class DataSpecComboEntityMapping : PropertyMapping<DataSpecComboResource, DataSpecComboEntity>
    {
        public DataSpecComboEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["SourceType"]=new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "SourceType",
                                          Revert = false
                                      }
                                  },
                       ["Distinct"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Distinct",
                                         Revert = false
                                     },
                                 },
                       ["Sort"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          // Sort is used here as an ordinary key that names a
                                          // property also called Sort.
                                          Name = "Sort",
                                          Revert = false
                                      },
                                  },
                       ["Creator"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // A request that sorts by "Creator" is ordered by
                                             // CreateUser. The literal key "CreateUser" has no
                                             // entry in this table.
                                             Name = "CreateUser",
                                             Revert = false
                                         }
                                     },
                       ["CreateDate"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                // Revert is false for every entry in this table,
                                                // including the date.
                                                Name = "CreateDate",
                                                Revert = false
                                            }
                                        }
                   })
        {
        }
    }
}
