/*
 * Each guard returns its argument unchanged, so a call can sit inline in an assignment; both
 * NotEmpty overloads run NotNull first, so null throws ArgumentNullException and empty throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace Renvevio
{
    /// <summary>
    /// Argument guards: each returns the value it was given, or throws when it is null or empty.
    /// </summary>
    public static class Check
    {
        public static T NotNull<T>(T value, string parameterName)
        {
            if (value is null)
                throw new ArgumentNullException(parameterName);
            return value;
        }

        public static IReadOnlyList<T> NotEmpty<T>(IReadOnlyList<T> value, string parameterName)
        {
            NotNull(value, parameterName);
            if (value.Count == 0)
                throw new ArgumentException($"The collection argument '{parameterName}' must contain at least one element.", parameterName);
            return value;
        }

        public static string NotEmpty(string value, string parameterName)
        {
            NotNull(value, parameterName);
            // Trimming means whitespace-only text such as "   " also counts as empty, yet the
            // value is returned untrimmed.
            if (value.Trim().Length == 0)
                throw new ArgumentException($"The string argument '{parameterName}' cannot be empty.", parameterName);
            return value;
        }
    }
}
