/*
 * Sets up the sort keys for API server records with a single Name entry. After the base
 * constructor adds Id and replaces Name, the table holds exactly those two keys.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class ApiServerEntityMapping : PropertyMapping<ApiServerResource, ApiServerEntity>
    {
        public ApiServerEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Name"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Name",
                                         Revert = false
                                     }
                                 }
                   })
        {
        }
    }
}
