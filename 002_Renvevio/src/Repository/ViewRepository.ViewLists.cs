using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;

namespace Renvevio.Repository
{
    partial class ViewRepository
    {
        /// <summary>
        /// One page of the views, filtered by the request's filter terms and sorted by its sort
        /// key (newest first when none is given).
        /// </summary>
        public async Task<PagingResult<ViewEntity>> GetViewListAsync(ViewPagingRequest request)
        {
            var mapping = _mappingContainer.Resolve<ViewResource, ViewEntity>();
            var query = CurrentContext.Set<ViewEntity>().AsNoTracking()
                .ApplyFilter(request.Filters.FirstOrDefault(), mapping)
                .ApplySort(SortOrDefault(request.Sort, nameof(ViewEntity.Id)), mapping);
            return await PageAsync(query, request);
        }

        /// <summary>
        /// One page of the view unions, filtered and sorted as the views are.
        /// </summary>
        public async Task<PagingResult<ViewCombineEntity>> GetCombineViewListAsync(ViewPagingRequest request)
        {
            var mapping = _mappingContainer.Resolve<ViewCombineResource, ViewCombineEntity>();
            var query = CurrentContext.Set<ViewCombineEntity>().AsNoTracking()
                .ApplyFilter(request.Filters.FirstOrDefault(), mapping)
                .ApplySort(SortOrDefault(request.Sort, nameof(ViewCombineEntity.Id)), mapping);
            return await PageAsync(query, request);
        }

        private static string SortOrDefault(string sort, string key)
            => string.IsNullOrWhiteSpace(sort?.Trim('0')) ? key + "|desc" : sort;

        private static async Task<PagingResult<T>> PageAsync<T>(IQueryable<T> query, PagingRequestBase request) where T : class
        {
            var total = await query.CountAsync();
            // PageIndex counts from 1; 0 or below reads the first page.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var items = await query.Skip(skip).Take(request.PageSize).ToListAsync();
            return new PagingResult<T>(request.PageIndex, request.PageSize, total, items);
        }
    }
}
