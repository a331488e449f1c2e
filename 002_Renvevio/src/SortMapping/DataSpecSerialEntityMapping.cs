/*
 * Sets up the sort keys for serial data specifications. Prefix, SeqLength and CreateDate map to
 * properties of the same name, and Creator maps to CreateUser. The base constructor contributes Id
 * and Name, so six keys are accepted. Lookups ignore case, so "seqlength" resolves the same way as
 * "SeqLength".
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class DataSpecSerialEntityMapping : PropertyMapping<DataSpecSerialResource, DataSpecSerialEntity>
    {
        public DataSpecSerialEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Prefix"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Prefix",
                                         Revert = false
                                     },
                                 },
                       ["SeqLength"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          // The key and the property share the spelling SeqLength.
                                          // Writing it as "SequenceLength" would find no entry.
                                          Name = "SeqLength",
                                          Revert = false
                                      },
                                  },
                       ["Creator"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // This is the one key here whose property name
                                             // differs from the key.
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
