/*
 * Sets up the sort keys for view records with the same six keys as the combined view table:
 * NativeName, Distinct, Creator mapped to CreateUser, CreateDate, and the Id and Name entries the
 * base adds. All keys match without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class ViewEntityMapping : PropertyMapping<ViewResource, ViewEntity>
    {
        public ViewEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["NativeName"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // NativeName is not flagged Revert here, which differs
                                         // from the linked server mapping.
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
                                             // Callers send "Creator" and the property returned is
                                             // CreateUser.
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
