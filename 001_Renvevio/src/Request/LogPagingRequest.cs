/*
 * Paging request for logs over a date range with a string-array filter.
 */
using System;

namespace Renvevio.Request
{
    public class LogPagingRequest : PagingRequestBase
    {
        /// <summary>
        /// Both ends default to UTC now when the request is built, so an unset range covers about
        /// one instant.
        /// </summary>
        public DateTime FromDate { get; set; } = DateTime.UtcNow;

        public DateTime ToDate { get; set; } = DateTime.UtcNow;

        private string[] _filters = new string[0];

        public string[] Filters
        {
            get=>_filters;
            set => _filters = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }
    }
}
