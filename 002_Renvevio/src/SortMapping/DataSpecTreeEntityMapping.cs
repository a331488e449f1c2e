/*
 * Sets up the sort keys for tree data specifications. SubType and CreateDate map to properties of
 * the same name, and Creator maps to CreateUser. The base constructor adds Id and Name, giving
 * five keys, matched without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class DataSpecTreeEntityMapping : PropertyMapping<DataSpecTreeResource, DataSpecTreeEntity>
    {
        public DataSpecTreeEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["SubType"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // SubType is the only key specific to this mapping; the
                                         // rest repeat the creator and date pair found in the
                                         // other data-spec tables.
                                         Name = "SubType",
                                         Revert = false
                                     },
                                 },
                       ["Creator"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // A sort request for "Creator" resolves to the
                                             // CreateUser property.
                                             Name = "CreateUser",
                                             Revert = false
                                         }
                                     },
                       ["CreateDate"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                Name = "CreateDate",
                                                Revert = false
                                            }
                                        }
                   })
        {
        }
    }
}
