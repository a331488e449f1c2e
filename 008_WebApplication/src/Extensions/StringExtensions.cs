using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;

namespace WebApplication.Extensions
{
    /// <summary>
    /// The text columns that hold JSON (activity lists, receivers, parameters) and the mobile
    /// layout positions, read and written by the mapping profile.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// A JSON array of numbers ("[1,2]") or a comma-separated list; null or bad text gives an empty list.
        /// </summary>
        public static List<int> TryParseAsInt32Array(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<int>();
            if (text.TrimStart().StartsWith("["))
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<int>>(text) ?? new List<int>();
                }
                catch (JsonException)
                {
                    return new List<int>();
                }
            }
            return text.SplitAndParseNumber();
        }

        public static JObject TryParseAsObject(this string text) => text.TryParseAsObject<JObject>();

        public static T TryParseAsObject<T>(this string text) where T : class
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The value as JSON; null stays null and text is kept as it is.
        /// </summary>
        public static string TryToJson(this object value) =>
            value == null ? null : value as string ?? JsonConvert.SerializeObject(value);

        /// <summary>
        /// A lower-case DirectionType name ("left") to its stored number; anything else is None.
        /// </summary>
        public static int TryParseDirection(this string text) =>
            Enum.TryParse<DirectionType>(text, true, out var direction) ? (int)direction : (int)DirectionType.None;
    }
}
