/*
 * Returns one page of views, each joined to the name of the user who created it, with optional
 * filtering on the native name and a chosen sort. One query is composed step by step: join,
 * filter, sort, then a count of all matches before the page itself is taken, so the total covers
 * every matching row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class ViewRepository : RepositoryBase, IViewRepository
    {
        public async Task<PagingResult<ViewCombineEntity>> GetViewPaging(ViewPagingRequest request)
        {
            var query = CurrentContext.Set<ViewCombineEntity>().AsQueryable();
            // Query filters are ignored here, so a creator excluded by them still supplies a name.
            var user = CurrentContext.Set<UserEntity>().IgnoreQueryFilters();

            // The left join keeps views with no matching user; their Creator is then null.
            var merge = from v in query
                        join u in user on v.CreateUser equals u.Id into vgroup
                        from e in vgroup.DefaultIfEmpty()
                        select new ViewCombineEntity
                        {
                            Id = v.Id,
                            NativeName = v.NativeName,
                            Name = v.Name,
                            Distinct = v.Distinct,
                            CreateUser = v.CreateUser,
                            CreateDate = v.CreateDate,
                            Creator = e.Name
                        };

            if (!String.IsNullOrWhiteSpace(request.Filter))
            {
                // A filter that matches the LIKE pattern regex goes to SQL LIKE as given; any
                // other filter is a substring match.
                if (DbContextProvider.Context.SqlLikeRegex().IsMatch(request.Filter))
                {
                    merge = merge.Where(e => EF.Functions.Like(e.NativeName, request.Filter));
                }
                else
                {
                    merge = merge.Where(e => e.NativeName.Contains(request.Filter));
                }
            }

            // With no sort given, the newest Id comes first.
            var sort = String.IsNullOrWhiteSpace(request.Sort) ? "Id|desc" : request.Sort;
            merge = merge.ApplySort(sort, _mappingContainer.Resolve<Resources.ViewCombineResource, ViewCombineEntity>());

            var total = await merge.CountAsync();

            // Pages are 1-based: PageIndex 3 with PageSize 20 skips 40 rows, and an index of 0 or
            // less skips none.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var page = await merge.Skip(skip).Take(request.PageSize).ToListAsync();

            return new PagingResult<ViewCombineEntity>(request.PageIndex, request.PageSize, total, page);
        }
    }
}
