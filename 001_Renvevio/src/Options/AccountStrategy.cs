/*
 * Groups the account, password and security settings with an active flag for JSON binding; each
 * section starts as a new object, so one missing from the JSON is still present.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class AccountStrategy
    {
        //账户策略
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("account")]
        public AccountOptions Account { get; set; } = new AccountOptions();

        [JsonProperty("password")]
        public PasswordOptions Password { get; set; } = new PasswordOptions();

        [JsonProperty("security")]
        public SecurityOptions Security { get; set; } = new SecurityOptions();
    }
}
