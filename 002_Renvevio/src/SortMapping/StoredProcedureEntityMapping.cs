/*
 * Sets up the sort keys for stored procedure records with just a Name entry. The base constructor
 * adds Id and replaces Name with an identical entry, so only those two keys exist.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class StoredProcedureEntityMapping : PropertyMapping<StoredProcedureResource, StoredProcedureEntity>
    {
        public StoredProcedureEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Name"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Name",
                                         Revert = false
                                     },
                                 }
                   })
        {
        }
    }
}
