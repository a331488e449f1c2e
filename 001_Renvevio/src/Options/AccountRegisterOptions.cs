using Newtonsoft.Json;

namespace Renvevio.Options
{
    /// <summary>
    /// Self-registration settings of a solution. A non-empty Captcha makes registration require a
    /// passed captcha.
    /// </summary>
    public class AccountRegisterOptions
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("captcha")]
        public string Captcha { get; set; } = string.Empty;
    }
}
