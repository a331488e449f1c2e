using Newtonsoft.Json.Linq;

namespace Renvevio.Request
{
    /// <summary>
    /// Data spec query; Unique is raw JSON and is not checked here.
    /// </summary>
    public class DataSpecPagingRequest: PagingRequestBase
    {
        public int Type { get; set; }

        public int Id { get; set; }

        public string Param { get; set; }

        public int[] Limit { get; set; }

        public string Fields { get; set; }

        public int FieldId { get; set; }

        public int Level { get; set; }

        public string[] ClassFilters { get; set; }

        public string Filters { get; set; }

        public object FieldSpecObject { get; set; }

        public JArray Unique { get; set; }
        /// <summary>
        /// Exact name to look for in the spec lists; blank lists them all.
        /// </summary>
        public string Keywords { get; set; }
    }
}
