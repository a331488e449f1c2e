/*
 * Carries the submitted fields of a combo data spec: flags, optional table and field ids with
 * names, a sort direction, a raw filter, a state and a list of ComboNode items.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class DataSpecComboAddResource {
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

        /// <summary>
        /// SortOrder stores nothing itself; reading it yields true only when SortType equals "Asc"
        /// ignoring case, so "asc" gives true while "Desc", null or any other text gives false, and
        /// writing it replaces SortType with "Asc" or "Desc".
        /// </summary>
        public bool SortOrder {
            get => string.Compare("Asc", SortType, StringComparison.OrdinalIgnoreCase) == 0;
            set => SortType = value ? "Asc" : "Desc";
        }

        public string SortType { get; set; }

        [JsonIgnore]
        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public bool State { get; set; }

        public IList<DataSpecComboNodeResource> ComboNode { get; set; }
    }
}
