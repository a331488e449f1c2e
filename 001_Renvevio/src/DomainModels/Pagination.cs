/*
 * Paging summary sent as JSON under the keys total, pageIndex, pageSize and pageCount. It stores
 * values only and computes nothing.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class Pagination
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("pageCount")]
        public int PageCount { get; set; }
    }
}
