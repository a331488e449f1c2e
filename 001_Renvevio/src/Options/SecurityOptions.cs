/*
 * Holds the security switch that turns the captcha on, read from the captcha key and false by
 * default.
 */
using Newtonsoft.Json;

namespace Renvevio.Options
{
    public class SecurityOptions
    {
        [JsonProperty("captcha")]
        public bool UseCaptcha { get; set; }
    }
}
