/*
 * A JSON pair of a user id and an open id.
 */
using Newtonsoft.Json;
namespace Renvevio.DomainModels
{
    public class WorkWeiXinId
    {
        [JsonProperty("userid")]
        public string UserId { get; set; }

        [JsonProperty("openid")]
        public string OpenId { get; set; }


    }
}
