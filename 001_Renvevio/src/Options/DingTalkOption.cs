using Newtonsoft.Json;

namespace Renvevio.Options
{
    /// <summary>
    /// DingTalk settings; ApiHost has a default (the DINGTALK_SERVER_URL setting when it is set) and is never serialized.
    /// </summary>
    public class DingTalkOption
    {
        [JsonIgnore]
        public string ApiHost { get; set; } = System.Environment.GetEnvironmentVariable("DINGTALK_SERVER_URL") ?? "https://oapi.dingtalk.com";

        [JsonProperty("corpId")]
        public string CorpId { get; set; }

        [JsonProperty("appKey")]
        public string AppKey { get; set; }

        [JsonProperty("appSecret")]
        public string AppSecret { get; set; }

        [JsonProperty("agentId")]
        public int AgentId { get; set; }

        //登录授权
        [JsonProperty("loginAppId")]
        public string LoginAppId { get; set; }

        [JsonProperty("loginAppSecret")]
        public string LoginAppSecret { get; set; }
    }


}
