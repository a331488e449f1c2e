/*
 * Sets up the sort keys for switch data specifications. Default and CreateDate map to properties
 * of the same name, and Creator maps to CreateUser. The base constructor adds Id and Name, so five
 * keys result, all compared without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class DataSpecSwitchEntityMapping : PropertyMapping<DataSpecSwitchResource, DataSpecSwitchEntity>
    {
        public DataSpecSwitchEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Default"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // Default is an ordinary key here, naming a property of
                                         // the same name with Revert false.
                                         Name = "Default",
                                         Revert = false
                                     },
                                 },
                       ["Creator"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // "Creator" is the public key and "CreateUser" is the
                                             // property it resolves to.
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
