/*
 * Carries the submitted fields of a check data spec: flags, an optional source table and optional
 * value and sort fields given by id and name, a sort order, a raw filter, a theme and a list of
 * CheckNode items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class DataSpecCheckAddResource {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }

        public bool SourceType { get; set; }

        public bool Distinct { get; set; }
        public bool Sort { get; set; }

        public bool Manual { get; set; }

        public int? TableId { get; set; }
        public string TableName { get; set; }

        public int? ValueFieldId { get; set; }
        public string ValueFieldName { get; set; }
        public int? SortFieldId { get; set; }
        public string SortFieldName { get; set; }
        public bool SortOrder { get; set; }

        /// <summary>
        /// Newtonsoft.Json neither reads nor writes Filter, so only RawFilter crosses the JSON
        /// boundary and any Filter value comes from code.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }

        public bool State { get; set; }

        public int Theme { get; set; }

        public IList<DataSpecCheckNodeResource> CheckNode { get; set; }
    }
}
