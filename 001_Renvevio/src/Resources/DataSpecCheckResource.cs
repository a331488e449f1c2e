/*
 * Full view of a check data spec, built from the same fields as DataSpecCheckAddResource without
 * inheriting from it, and adding Native names for the table, value field and sort field plus a
 * Search flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class DataSpecCheckResource {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }

        public bool SourceType { get; set; }

        public bool Distinct { get; set; }
        public bool Sort { get; set; }

        public bool Manual { get; set; }

        public int? TableId { get; set; }
        public string TableName { get; set; }
        public string NativeTable { get; set; }

        public int? ValueFieldId { get; set; }
        public string ValueFieldName { get; set; }
        public string NativeValueField { get; set; }
        public int? SortFieldId { get; set; }
        public string SortFieldName { get; set; }
        public string NativeSortField { get; set; }
        public bool SortOrder { get; set; }

        /// <summary>
        /// Filter is skipped by Newtonsoft.Json in both directions, so JSON callers see only
        /// RawFilter and Filter is filled only in code.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public bool State { get; set; }

        public bool Search { get; set; }

        public int Theme { get; set; }

        public IList<DataSpecCheckNodeResource> CheckNode { get; set; }
    }
}
