/*
 * Paging request for strategies with a string filter list, a JSON parameter array and separate
 * paging settings for each integer key.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Renvevio.Request
{
    public class StrategyPagingRequest : PagingRequestBase
    {
        private string[] _filter = new string[0];

        public string[] Filters
        {
            get => _filter;
            set => _filter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }

        public JArray Param { get; set; }

        /// <summary>
        /// Each entry keeps the page size, sort and filter rules of PagingRequestBase.
        /// </summary>
        public Dictionary<int, PagingRequestBase> TargetPaging { get; set; }
    }
}
