using System;
using System.Collections.Generic;
using System.Linq;
using Zennemex.Renvevio.Sql;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Token ids the repositories give to the boolean nodes they build.
    /// </summary>
    public static class SqlDataTypes
    {
        public const int Undefined = 0;
        public const int Or = (int)SqlTokenType.Or;
        public const int And = (int)SqlTokenType.And;
        public const int Like = (int)SqlTokenType.Like;
    }

    /// <summary>
    /// Message types and states of the notifications.
    /// </summary>
    public static class NotificationConsts
    {
        /// <summary>The most messages one page returns.</summary>
        public const int MaxCountInPage = 100;

        public static class Types
        {
            /// <summary>A message sent by a warning (as WarningJob removes them).</summary>
            public const int Warning = 1;
        }

        public static class States
        {
            /// <summary>Not read yet.</summary>
            public const int New = 0;
        }
    }

    public static class CoreStringExtensions
    {
        /// <summary>
        /// The whole numbers of a comma-separated list or a category's "/" path, in order; entries
        /// that are not numbers are left out, and null or empty text gives an empty list.
        /// </summary>
        public static List<int> SplitAndParseNumber(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<int>();
            }
            return text.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => int.TryParse(e.Trim(), out var value) ? (int?)value : null)
                .Where(e => e.HasValue)
                .Select(e => e.Value)
                .ToList();
        }

        /// <summary>
        /// The numbers of the list that pass the predicate, in order.
        /// </summary>
        public static List<int> SplitAndParseNumber(this string text, Func<int, bool> predicate)
        {
            return text.SplitAndParseNumber().Where(predicate).ToList();
        }
    }

    public static class CoreDataSetExtensions
    {
        /// <summary>
        /// True when the data set has no table or none of its tables has a row.
        /// </summary>
        public static bool IsNullOrEmpty(this System.Data.DataSet dataSet)
        {
            return dataSet == null || dataSet.Tables.Cast<System.Data.DataTable>().All(e => e.Rows.Count == 0);
        }

        /// <summary>
        /// True when the table has no row.
        /// </summary>
        public static bool IsNullOrEmpty(this System.Data.DataTable dataTable)
        {
            return dataTable == null || dataTable.Rows.Count == 0;
        }
    }

    public static class CoreQueryableExtensions
    {
        /// <summary>
        /// One page of the query; pages count from 1, and a number below 1 reads the first page.
        /// </summary>
        public static IQueryable<T> PagingQuery<T>(this IQueryable<T> query, int pageNumber, int pageSize)
            => query.Skip(Math.Max(0, pageNumber - 1) * pageSize).Take(pageSize);
    }
}
