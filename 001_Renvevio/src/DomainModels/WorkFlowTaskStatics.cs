/*
 * Carries a year, month and count, and JsonIgnore keeps Id out of Newtonsoft JSON in both
 * directions.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WorkFlowTaskStatics
    {
        [JsonIgnore]
        public string Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Count { get; set; }
    }
}
