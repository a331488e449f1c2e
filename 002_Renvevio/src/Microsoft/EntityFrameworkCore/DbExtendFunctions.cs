/*
 * Formats nullable and non-nullable DateTime values as fixed 24-hour "yyyy-MM-dd HH:mm:ss" text.
 */
using System;
using System.Linq.Expressions;

namespace Microsoft.EntityFrameworkCore
{
    public static class DbExtendFunctions
    {

        #region DateTime

        public static string ToDateTimeString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string ToNullDateTimeString(DateTime? date)
        {
            // A null date falls back to the current local time, so some timestamp is always
            // returned.
            return date.HasValue ? date.Value.ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        #endregion
    }
}
