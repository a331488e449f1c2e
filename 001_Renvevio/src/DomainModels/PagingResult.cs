/*
 * A page of query results that is itself the list of items. It carries the page request and the
 * total count, and derives the page count and the navigation flags from them. Create counts the
 * source and then queries it again with skip and take, using a zero-based page index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Renvevio.Request;

namespace Renvevio.DomainModels
{
    public class PagingResult<T> : List<T> where T : class
    {
        public PagingRequestBase Paging { get; }

        public int Total { get; set; }

        /// <summary>
        /// Ceiling division: a total of 25 with a page size of 10 gives (25 + 9) / 10 = 3 pages. A
        /// page size of 0 divides by zero.
        /// </summary>
        public int PageCount => ((Total + Paging.PageSize - 1) / Paging.PageSize);

        public bool HasPrevious { get => Paging.PageIndex > 0; }

        /// <summary>
        /// With 3 pages, index 2 is the last, so HasNext is false there.
        /// </summary>
        public bool HasNext { get => Paging.PageIndex < PageCount - 1; }

        public PagingResult()
        {
            Paging = new PagingRequestBase();
        }

        /// <summary>
        /// The page's items: this list itself; setting it replaces the contents.
        /// </summary>
        public List<T> Result
        {
            get => this;
            set
            {
                Clear();
                if (value != null) AddRange(value);
            }
        }

        public PagingResult(int pageIndex, int pageSize, int total, IEnumerable<T> data)
        {
            Paging = new PagingRequestBase { PageIndex = pageIndex, PageSize = pageSize };
            Total = total;
            AddRange(data);
        }

        public PagingResult(PagingRequestBase request, int total, IEnumerable<T> data)
            : this(request.PageIndex, request.PageSize, total, data)
        {
        }

        public static PagingResult<T> Create(IQueryable<T> source, int pageIndex, int pageSize)
        {
            var total = source.Count();
            // For example, pageIndex 2 with pageSize 10 skips 20 rows and takes rows 21 to 30.
            var data = source.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            return new PagingResult<T>(pageIndex, pageSize, total, data);
        }
    }
}
