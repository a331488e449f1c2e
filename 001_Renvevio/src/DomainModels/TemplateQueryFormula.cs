/*
 * Plain data object for a query formula that Newtonsoft.Json reads and writes. It carries scalar
 * settings for cleaning, row and column handling and workflow, and int lists for match, filling
 * and trigger. Sort, Param, ClassifySet and ConditionParam are loosely typed JArray or JObject
 * values, kept as raw JSON rather than typed objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public class TemplateQueryFormula
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int TableId { get; set; }

        public int Seq { get; set; }

        public int Handle { get; set; }

        public int CleanPart { get; set; }

        public int CleanAll { get; set; }

        public int CleanTiming { get; set; }

        public int CleanBlank { get; set; }

        public int KeepRowCol { get; set; }

        public int ApplyWorkFlow { get; set; }

        public int WorkFlowId { get; set; }

        public string ActivityIdList { get; set; }

        public JArray Sort { get; set; }

        public List<int> Match { get; set; }

        public List<int> Filling { get; set; }

        /// <summary>
        /// JsonProperty fixes these four JSON names regardless of the serializer's naming settings.
        /// Output's int keys become JSON object keys, which Json.NET writes as strings and parses
        /// back to int on reading.
        /// </summary>
        [JsonProperty(PropertyName = "output")]
        public IDictionary<int, int> Output { get; set; }

        public JObject Param { get; set; }

        public List<int> Trigger { get; set; }

        public bool Classify { get; set; }

        public JArray ClassifySet { get; set; }

        [JsonProperty(PropertyName = "condExpression")]
        public string ConditionExpression { get; set; }

        [JsonProperty(PropertyName = "condParam")]
        public JObject ConditionParam { get; set; }

        [JsonProperty(PropertyName = "delimiter")]
        public int Delimiter { get; set; }
    }
}
