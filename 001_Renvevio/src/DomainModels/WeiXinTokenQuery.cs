/*
 * A JSON query carrying an app id and secret for requesting a token.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WeiXinTokenQuery
    {
        [JsonProperty("appid")]
        public string AppId { get; set; }

        [JsonProperty("secret")]
        public string Secret { get; set; }

    }
}
