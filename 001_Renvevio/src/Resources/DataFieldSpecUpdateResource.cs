/*
 * Carries a field spec update with a filter, id and name mappings, a hash and spec rows.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Renvevio.Resources
{
    /// <summary>
    /// The attribute's error flag turns any reference to this type into a compile error.
    /// </summary>
    [Obsolete("Use TemplateFieldSpecEntity instead", true)]
    public class DataFieldSpecUpdateResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int? SpecType { get; set; }
        public int? SpecId { get; set; }

        [JsonIgnore]
        public string SpecFilter { get; set; }
        public string SpecRawFilter { get; set; }
        


        public string SpecIdMapping { get; set; }
        public string SpecNameMapping { get; set; }
        public bool Single { get; set; } = true;
        public string Hash { get; set; }
        public IList<DataFieldSpecResource> Spec { get; set; }
    }
}
