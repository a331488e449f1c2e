/*
 * Sets up the sort keys for combined view records. NativeName, Distinct and CreateDate map to
 * properties of the same name, and Creator maps to CreateUser. The base constructor adds Id and
 * Name, which gives six keys, compared without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class ViewCombineEntityMapping : PropertyMapping<ViewCombineResource, ViewCombineEntity>
    {
        public ViewCombineEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["NativeName"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // Revert is false here, whereas the linked server table
                                         // flags NativeName with true. The same key can therefore
                                         // behave differently from one mapping to another.
                                         Name = "NativeName",
                                         Revert = false
                                     },
                                 },
                       ["Distinct"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             Name = "Distinct",
                                             Revert = false
                                         },
                                     },
                       ["Creator"] =  new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // A sort by "Creator" resolves to CreateUser. The
                                             // literal key "CreateUser" has no entry here.
                                             Name = "CreateUser",
                                             Revert = false
                                         },
                                     },
                       ["CreateDate"] =new List<MappedProperty>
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
