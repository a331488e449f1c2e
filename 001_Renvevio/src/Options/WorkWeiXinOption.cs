/*
 * Holds the WeChat Work corp id, secret, agent id and type code.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class WorkWeiXinOption
    {
        [JsonProperty("corpId")]
        public string CorpId { get; set; }

        [JsonProperty("corpSecret")]
        public string CorpSecret { get; set; }

        [JsonProperty("agentId")]
        public int AgentId { get; set; }


        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// Ignored by JSON, so the WeChat Work API host default can only be changed in code.
        /// </summary>
        [JsonIgnore]
        public string ApiHost { get; set; } = "https://qyapi.weixin.qq.com";
    }
}
