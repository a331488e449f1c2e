using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvevio.Repository
{
    internal static class JsonTextExtensions
    {
        /// <summary>
        /// The text as a JSON object; null when it is blank or not valid JSON.
        /// </summary>
        public static JObject TryParseAsObject(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<JObject>(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
