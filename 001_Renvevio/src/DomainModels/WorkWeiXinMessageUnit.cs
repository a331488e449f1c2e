/*
 * A JSON text body holding only the message content.
 */
using Newtonsoft.Json;
namespace Renvevio.DomainModels
{
    public class WorkWeiXinMessageUnit
    {
        [JsonProperty("content")]
        public string Content { get; set; }

    }
}
