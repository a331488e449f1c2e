/*
 * Holds the password rules with their JSON key names; values missing from the JSON keep the
 * defaults set here.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class PasswordOptions
    {
        [JsonProperty("length")]
        public int RequiredLength { get; set; } = 6;

        [JsonProperty("uniqueChars")]
        public int RequiredUniqueChars { get; set; } = 1;

        [JsonProperty("nonAlphanumeric")]
        public bool RequireNonAlphanumeric { get; set; } = true;

        [JsonProperty("lowercase")]
        public bool RequireLowercase { get; set; } = true;

        [JsonProperty("uppercase")]
        public bool RequireUppercase { get; set; } = true;

        [JsonProperty("digit")]
        public bool RequireDigit { get; set; } = true;

        /// <summary>
        /// These three have no initializer, so they are 0 when the JSON omits them.
        /// </summary>
        [JsonProperty("minPeriod")]
        public int MinimumPeriod { get; set; }

        [JsonProperty("maxPeriod")]
        public int MaximumPeriod { get; set; }

        [JsonProperty("minNonRepeations")]
        public int MinimumNonRepeations { get; set; }
    }
}
