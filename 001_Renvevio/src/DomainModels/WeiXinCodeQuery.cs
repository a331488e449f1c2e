/*
 * Extends WeiXinTokenQuery's appid and secret with one more field, code.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WeiXinCodeQuery : WeiXinTokenQuery
    {
        [JsonProperty("code"), Refit.AliasAs("code")]
        public string Code { get; set; }

    }
}
