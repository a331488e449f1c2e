/*
 * JSON payload shapes for a DingTalk work notification. The outer message carries the agent id and
 * the recipients as id-list strings, and it wraps a message unit whose type defaults to "text",
 * with the content nested one level deeper.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class DingTalkMessage
    {
        [JsonProperty("agent_id")]
        public int AgentId { get; set; }

        [JsonProperty("userid_list")]
        public string UserIdList { get; set; }

        [JsonProperty("dept_id_list")]
        public string DeptIdList { get; set; }

        [JsonProperty("to_all_user")]
        public bool ToAllUser { get; set; }

        [JsonProperty("msg")]
        public DingTalkMessageUnit Msg { get; set; }
    }

    public class DingTalkMessageUnit
    {
        [JsonProperty("msgtype")]
        public string MsgType { get; set; } = "text";

        [JsonProperty("text")]
        public DingTalkContent Text { get; set; }
    }

    public class DingTalkContent
    {
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
