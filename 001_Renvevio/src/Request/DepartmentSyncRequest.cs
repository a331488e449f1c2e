/*
 * Carries the settings for one department or user sync run, bound from JSON: a directory address
 * and login, a root node, and corporate app credentials. Type chooses the source, and two flags
 * choose whether users, departments or both are synced.
 */
using Newtonsoft.Json;
using Renvevio.Resources;

namespace Renvevio.Request
{
    public class DepartmentSyncRequest
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("root")]
        public string Root { get; set; }

        [JsonProperty("rootName")]
        public string RootName { get; set; }

        [JsonProperty("corpId")]
        public string CorpId { get; set; }

        [JsonProperty("corpSecret")]
        public string CorpSecret { get; set; }

        [JsonProperty("agentId")]
        public int AgentId { get; set; }

        /// <summary>
        /// JSON skips AccessToken and ApiHost, so any value they hold comes from code and not from
        /// the request body.
        /// </summary>
        [JsonIgnore]
        public string AccessToken { get; set; }

        [JsonIgnore]
        public string ApiHost { get; set; }

        [JsonProperty("appKey")]
        public string AppKey { get; set; }

        [JsonProperty("appSecret")]
        public string AppSecret { get; set; }
        //同步方式 1：OU 2：LDAP 3：钉钉
        [JsonProperty("type")]
        public int Type { get; set; }
        [JsonProperty("syncUser")]
        public bool SyncUser { get; set; }
        [JsonProperty("syncDept")]
        public bool SyncDept { get; set; }
    }
}
