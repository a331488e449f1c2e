/*
 * A JSON template message for one recipient. Data starts as an empty dictionary, so entries can be
 * added without creating it first.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WeiXinTemplateMessage
    {
        [JsonProperty("touser")]
        public string ToUser { get; set; }

        [JsonProperty("template_id")]
        public string TemplateId { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("data")]
        public Dictionary<string, WeiXinMessagegUnit> Data { get; set; } = new Dictionary<string, WeiXinMessagegUnit>();
       
    }
}
