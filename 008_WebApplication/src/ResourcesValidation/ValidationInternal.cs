/*
 * Shared helpers for the validators: length constants, a regex pattern of SQL keywords, a list of
 * column type names, and a default set of characters that names may not contain.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebApplication.ResourcesValidation
{
    internal static partial class ValidationInternal
    {
        public const int Length_24 = 24;
        public const int Length_50 = 50;
        public const int Length_64 = 64;
        public const int Length_128 = 128;
        public const int Length_2000 = 2000;
        public const int Length_4000 = 4000;

        /// <summary>
        /// The text is used as a regex alternation, so it matches substrings without word
        /// boundaries. "selection" matches "select", and any colon matches ":".
        /// </summary>
        public const string SqlKeyWord =
            "select|insert|delete|from|drop table|update|truncate|exec master|netlocalgroup administrators|:|net user";

        /// <summary>
        /// Column type names in the same pipe-separated alternation form as SqlKeyWord.
        /// </summary>
        public const string LinkObjectColumnType =
            "XML|ORDAUDIO|BLOB|CLOB|NCLOB|TEXTDOC_TAB|ORDDOC|ORDIMAGE|ORDIMAGESIGNATURE|ORDVIDEO|BFILE|ADHEADER_TYP";

        /// <summary>
        /// Checks s against the default invalid characters through the two-argument overload.
        /// </summary>
        public static bool NoInvalidCharSymbol(string s) => NoInvalidCharSymbol(s, DefaultInvalidSymbols.Value);

        public static bool NoInvalidSqlSymbol(string s, string symbols)
        {
            // Null or whitespace input passes, and so does the case where symbols is empty.
            if (string.IsNullOrWhiteSpace(s) || !symbols.Any())
            {
                return true;
            }

            // The match always uses the SqlKeyWord pattern, ignoring case; any hit returns false.
            // "DROP TABLE x" returns false and "name" returns true.
            var regex = new Regex(SqlKeyWord, RegexOptions.IgnoreCase);
            return !regex.IsMatch(s);
        }

        public static bool NoInvalidSqlSymbol(string s) => NoInvalidSqlSymbol(s, SqlKeyWord);

        /// <summary>
        /// The character array is built once, on first access. It includes the full-width question
        /// mark as well as the ASCII one.
        /// </summary>
        public static Lazy<char[]> DefaultInvalidSymbols = new Lazy<char[]>(() =>
            new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']', '？' });
    }
}
