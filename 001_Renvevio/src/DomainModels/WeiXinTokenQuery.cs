/*
 * Holds appid and secret under identical names for both Newtonsoft.Json serialization and Refit
 * request fields.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WeiXinTokenQuery
    {
        [JsonProperty("appid"), Refit.AliasAs("appid")]
        public string AppId { get; set; }

        [JsonProperty("secret"), Refit.AliasAs("secret")]
        public string Secret { get; set; }

    }
}
