/*
 * Holds the account section of the strategy settings, bound from JSON.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class AccountOptions
    {
        [JsonProperty("Lockthreshold")]
        public int Lockthreshold { get; set; }
    }
}
