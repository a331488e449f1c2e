/*
 * One JSON data entry holding a value and its display colour.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WeiXinMessagegUnit
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }

    }
}
