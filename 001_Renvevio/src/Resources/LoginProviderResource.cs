/*
 * Describes a login provider, its entry and registration options, and a default department and
 * role, each given by id and name. Every property has an explicit camelCase JSON name, so the wire
 * format does not depend on serializer naming settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvevio.Resources {
    public class LoginProviderResource {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("identityName")] public string IdentityName { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public int Type { get; set; }
        [JsonProperty("state")] public bool State { get; set; }
        [JsonProperty("supportedEntry")] public int SupportedEntry { get; set; }
        [JsonProperty("registration")] public bool Registration { get; set; }

        [JsonProperty("deptId")] public int DeptId { get; set; }
        [JsonProperty("deptName")] public string DeptName { get; set; }
        [JsonProperty("roleId")] public int RoleId { get; set; }
        [JsonProperty("roleName")] public string RoleName { get; set; }
        /// <summary>
        /// Option is a JObject, so provider-specific settings pass through as arbitrary JSON
        /// without a fixed class.
        /// </summary>
        [JsonProperty("option")] public JObject Option { get; set; }
    }
}
