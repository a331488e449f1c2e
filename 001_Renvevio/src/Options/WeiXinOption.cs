/*
 * Holds the WeiXin API settings, read from and written to JSON by Newtonsoft.Json under the
 * camelCase keys below; only ApiHost is left out of JSON and instead comes from the environment or
 * a built-in default.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class WeiXinOption
    {
        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("appSecret")]
        public string AppSecret { get; set; }

        /// <summary>
        /// Any of these string keys that is missing from the JSON leaves its property null.
        /// </summary>
        [JsonProperty("messageTemplateId")]
        public string MessageTemplateId { get; set; }

        [JsonProperty("messageTemplateName")]
        public string MessageTemplateName { get; set; }

        [JsonProperty("warningTemplateId")]
        public string WarningTemplateId { get; set; }

        [JsonProperty("warningTemplateName")]
        public string WarningTemplateName { get; set; }

        /// <summary>
        /// A missing type key leaves Type at 0, the default for int.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// ApiHost is not serialized, so the default host (or the WEIXIN_SERVER_URL setting) is always used after loading.
        /// </summary>
        [JsonIgnore]
        public string ApiHost { get; set; } = System.Environment.GetEnvironmentVariable("WEIXIN_SERVER_URL") ?? "https://api.weixin.qq.com";
    }
}
