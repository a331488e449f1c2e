using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Renvevio.Repository
{
    /// <summary>
    /// Regular-expression shorthands of the repositories.
    /// </summary>
    internal static class RegexHelper
    {
        /// <summary>
        /// The text of the given group in every match of the pattern, in order; none when input is null.
        /// </summary>
        public static List<string> GetMatchedGroups(string input, string pattern, int group)
        {
            if (input == null)
            {
                return new List<string>();
            }
            return Regex.Matches(input, pattern).Cast<Match>().Where(m => m.Groups[group].Success).Select(m => m.Groups[group].Value).ToList();
        }

        public static string Escape(string text) => Regex.Escape(text);
    }
}
