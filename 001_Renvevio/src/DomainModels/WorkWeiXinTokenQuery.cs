/*
 * A JSON query carrying a corp id and secret for a token request.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WorkWeiXinTokenQuery
    {
        [JsonProperty("corpid")]
        public string CorpId { get; set; }

        [JsonProperty("corpsecret")]
        public string Secret { get; set; }

    }
}
