/*
 * Holds two shapes of a field condition: a brief list item with id, owner, name, state and order,
 * and a compact form whose JSON uses one- and two-letter keys.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class ShortDataFieldConditionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
    }

    public class ShortDataFieldCondition
    {
        /// <summary>
        /// Owner is left out of JSON entirely, so it is set only in code.
        /// </summary>
        [JsonIgnore]
        public int Owner { get; set; }
        /// <summary>
        /// JsonProperty fixes the keys e, p, b, i, u, fc and bc; the alert, position, action and
        /// operation properties keep the serializer's usual naming.
        /// </summary>
        [JsonProperty("e")]
        public string Expression { get; set; }
        /// <summary>
        /// As a JObject, Param accepts any JSON object without a fixed shape.
        /// </summary>
        [JsonProperty("p")]
        public JObject Param { get; set; }

        [JsonProperty("b")]
        public int? Bold { get; set; }
        [JsonProperty("i")]
        public int? Italics { get; set; }
        [JsonProperty("u")]
        public int? UnderLine { get; set; }
        [JsonProperty("fc")]
        public string FontColor { get; set; }
        [JsonProperty("bc")]
        public string BackgroundColor { get; set; }

        public int AlertType { get; set; }
        public string AlertMessage { get; set; }
        public int ApplyPosition { get; set; }
        public int ActionId { get; set; }
        public int Operation { get; set; }
    }
}
