namespace Renvevio.Repository
{
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;
    using Renvevio.Request;
    using Microsoft.EntityFrameworkCore;

    public partial class DataSpecRepository
    {
        /// <summary>
        /// Marks the list specifications in list for removal, with their summaries, relations,
        /// sources and fields, as BatchDelete does for trees; the caller saves the changes.
        /// </summary>
        public async Task DeleteSpecList(IList<int> list)
        {
            var type = (int)DataSpecification.TableList;
            RemoveRange(CurrentContext.Set<DataSpecSummaryEntity>().Where(e => list.Contains(e.SpecId) && e.Type == type)
                .Select(e => new DataSpecSummaryEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecListRelationEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecListRelationEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecListSourceEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecListSourceEntity() { Id = e.Id }));
            RemoveRange(CurrentContext.Set<DataSpecListFieldEntity>().Where(e => list.Contains(e.Owner))
                .Select(e => new DataSpecListFieldEntity() { Id = e.Id }));
            // The specifications go last, after the rows that point to them.
            RemoveRange(list.Select(e => new DataSpecListEntity { Id = e }));
            _logger.LogInformation("remove {0} entity {1} ,identity =  {2}", list.Count, typeof(DataSpecListEntity), string.Join(",", list));
            await Task.CompletedTask;
        }

        /// <summary>
        /// The distinct values of the classify column picked by request.Level (see ClassifyAsync).
        /// </summary>
        public Task<System.Data.DataTable> GetListEntityAstClassificationAsync(DataSpecListEntity entity, DataSpecPagingRequest request)
            => ClassifyAsync(request, entity);

        /// <summary>
        /// One page of list specifications (newest first), those named in Limit when it is given,
        /// filtered by name on Keywords, each with its relations.
        /// </summary>
        public async Task<PagingResult<DataSpecListEntity>> GetListEntityPageListAsync(DataSpecPagingRequest request)
        {
            var query = CurrentContext.Set<DataSpecListEntity>().AsNoTracking();
            if (request.Limit?.Length > 0)
            {
                var limit = request.Limit;
                query = query.Where(e => limit.Contains(e.Id));
            }
            if (!string.IsNullOrWhiteSpace(request.Keywords))
            {
                query = query.Where(e => e.Name.Contains(request.Keywords));
            }
            var total = await query.CountAsync();
            var skip = System.Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var page = await query.OrderByDescending(e => e.Id).Skip(skip).Take(request.PageSize).ToListAsync();

            var ids = page.Select(e => e.Id).ToList();
            var relations = await CurrentContext.Set<DataSpecListRelationEntity>().AsNoTracking()
                .Where(e => ids.Contains(e.Owner)).ToListAsync();
            foreach (var list in page)
            {
                list.Relations = relations.Where(e => e.Owner == list.Id).ToList();
            }
            return new PagingResult<DataSpecListEntity>(request.PageIndex, request.PageSize, total, page);
        }
    }
}
