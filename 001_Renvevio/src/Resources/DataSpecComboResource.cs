/*
 * Full view of a combo data spec, adding Native names for the table, value field and sort field
 * plus a Search flag to the fields of the add form.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class DataSpecComboResource
    {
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
        /// <summary>
        /// Here SortOrder and SortType are separate stored properties, so setting one leaves the
        /// other unchanged, unlike in DataSpecComboAddResource.
        /// </summary>
        public bool SortOrder { get; set; }
        public string SortType { get; set; }

        /// <summary>
        /// Filter is ignored by Newtonsoft.Json, so only RawFilter is exchanged as JSON.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }

        public bool State { get; set; }

        public bool Search { get; set; }

        public IList<DataSpecComboNodeResource> ComboNode { get; set; }
    }
}
