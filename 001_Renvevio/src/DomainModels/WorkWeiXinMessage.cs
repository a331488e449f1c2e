/*
 * A JSON message addressed by user, party or tag lists and sent through an agent id. It carries a
 * message type string, a text body and a safe flag as an integer.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class WorkWeiXinMessage
    {
        [JsonProperty("touser")]
        public string ToUser { get; set; }

        [JsonProperty("toparty")]
        public string ToParty { get; set; }

        [JsonProperty("totag")]
        public string ToTag { get; set; }

        [JsonProperty("msgtype")]
        public string MsgType { get; set; }

        [JsonProperty("agentid")]
        public int AgentId { get; set; }

        [JsonProperty("text")]
        public WorkWeiXinMessageUnit Text { get; set; }

        [JsonProperty("safe")]
        public int Safe { get; set; }

    }
}
