using Newtonsoft.Json;

namespace Renvevio.Options
{
    /// <summary>
    /// Settings for the work WeiXin API, stored with camel-case keys.
    /// </summary>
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
        /// ApiHost is not serialized and always starts from the default host (or the WORKWEIXIN_SERVER_URL setting).
        /// </summary>
        [JsonIgnore]
        public string ApiHost { get; set; } = System.Environment.GetEnvironmentVariable("WORKWEIXIN_SERVER_URL") ?? "https://qyapi.weixin.qq.com";
    }
}
