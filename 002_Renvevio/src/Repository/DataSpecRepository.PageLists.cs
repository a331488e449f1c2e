/*
 * Lists which template fields use a given data specification, looks up the rule reference for
 * given field rows, and moves fields onto one shared rule. The four paged readers work the same
 * way. Each selects TemplateFieldSpecEntity rows by SpecId and SpecType, inner-joins the owning
 * DataSheetEntity and that sheet's TemplateEntity, and orders by FieldId, which is the spec row's
 * own Id. Each then counts every match and loads one page, so the total and the page take two
 * separate queries over the same filter. Only the reference reader goes on to fill in field names
 * from DataFieldEntity once its page is loaded, and SwapReferenceAsync is the only method that
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository:RepositoryBase,IDataSpecRepository
    {
        public async Task<PagingResult<DataSpecSwitchEntity>> GetSwitchListAsync(DataSpecPagingRequest request)
        {
            // These are inner joins, so a spec row whose TableId has no DataSheetEntity, or whose
            // sheet Owner has no TemplateEntity, drops out of both the count and the page.
            IQueryable<DataSpecSwitchEntity> entities = (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                                                         where e.SpecId == request.Id && e.SpecType == request.Type
                                                         join s in CurrentContext.Set<DataSheetEntity>() on e.TableId equals s.Id
                                                         join t in CurrentContext.Set<TemplateEntity>() on s.Owner equals t.Id
                                                         select new DataSpecSwitchEntity
                                                         {
                                                             // LogId is the requested spec id copied onto every
                                                             // row, not a value read from a column.
                                                             LogId = request.Id,
                                                             Name = t.Name,
                                                             TableName = s.Name,
                                                             FieldId = e.Id
                                                         }) ;
            // Ordering before Skip and Take makes each page boundary depend on FieldId rather than
            // on whatever order the database returns.
            entities = entities.OrderBy(e => e.FieldId);
            // Counted before paging, so this is the total of all matches, not the number of rows
            // on this page.
            var count = await entities.CountAsync();

            // Pages are 1-based. PageIndex 3 with PageSize 20 gives skip 40. PageIndex 0 gives (0
            // - 1) * 20 = -20, which is clamped to 0, so the first page is returned.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var switchs = await entities.Skip(skip).Take(request.PageSize).ToListAsync();
            // The result echoes request.PageIndex as given, even when the skip was clamped to 0.
            return new PagingResult<DataSpecSwitchEntity>(request.PageIndex, request.PageSize, count, switchs);
        }
        

        public async Task<PagingResult<DataSpecReference>> GetReferenceListAsync(DataSpecPagingRequest request)
        {
            IQueryable<DataSpecReference> entities = (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                                                      where e.SpecId == request.Id && e.SpecType == request.Type
                                                      join s in CurrentContext.Set<DataSheetEntity>() on e.TableId equals s.Id
                                                      join t in CurrentContext.Set<TemplateEntity>() on s.Owner equals t.Id
                                                      select new DataSpecReference
                                                      {
                                                          // Id is the requested spec id for every row, unlike
                                                          // GetReferencesByFieldIdsAsync, which reports each
                                                          // row's own SpecId.
                                                          Id = request.Id,
                                                          Name = t.Name,
                                                          TableName = s.Name,
                                                          FieldId = e.Id
                                                      });
            entities = entities.OrderBy(e => e.FieldId);
            // Total before paging, used for the paging result rather than the page length.
            int count = await entities.CountAsync();
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var references = await entities.Skip(skip).Take(request.PageSize).ToListAsync();
            // The FieldId values on this page become the keys for the single name lookup below.
            var range = references.Select(e=>e.FieldId).ToList();
            // On an empty page no field query is sent, and an empty page is returned with the full
            // count.
            if (range.Any())
            {
                int min = range.Min();
                int max = range.Max();
                // One query fetches every name on the page. The id list is sent as a Contains
                // filter and the result is keyed by DataFieldEntity Id.
                var fields = await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(e=>range.Contains(e.Id)).ToDictionaryAsync(e=>e.Id,e=>e.Name);
                // All is used only to walk the list. The lambda always returns true, so no item is
                // left out.
                references.All(e =>
                {
                    // Every FieldId on the page must exist as a DataFieldEntity Id, because the
                    // dictionary indexer throws KeyNotFoundException for a missing key. The items
                    // are plain projections, so this sets the name only on the returned objects.
                    e.FiledName = fields[e.FieldId];
                    return true;
                });
               
            }
            return new PagingResult<DataSpecReference>(request.PageIndex, request.PageSize, count, references);
        }

        /// <summary>
        /// 获取指定字段的规则引用情况
        /// </summary>
        public async Task<DataSpecReference> GetReferencesByFieldIdsAsync(DataSpecification type,IList<int> list)
        {
            // The enum is converted to its int value so it can be compared with SpecType.
            var typeValue = (int)type;
            // Filters by row Id, not SpecId. With no ordering, the database decides which of
            // several matches comes first. The result is null when nothing matches or the joins
            // drop every match.
            var query = await (from e in CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking()
                               where e.SpecType == typeValue && list.Contains(e.Id)
                               join s in CurrentContext.Set<DataSheetEntity>() on e.TableId equals s.Id
                               join t in CurrentContext.Set<TemplateEntity>() on s.Owner equals t.Id
                               select new DataSpecReference
                               {
                                   Id = e.SpecId,
                                   Name = t.Name,
                                   TableName = s.Name,
                                   FieldId = e.Id,
                               }).FirstOrDefaultAsync();
            // The name lookup runs only when a reference was found, so a null result comes back
            // unchanged.
            if (query != null)
            {
                // A second query fetches the name. FiledName stays null when no DataFieldEntity
                // has that Id.
                query.FiledName = await CurrentContext.Set<DataFieldEntity>().AsNoTracking().Where(d => d.Id == query.FieldId).Select(f => f.Name).FirstOrDefaultAsync();
            }
            return query;
        }

        public async Task<PagingResult<DataSpecCheckEntity>> GetCheckListAsync(DataSpecPagingRequest request)
        {
            // Same filter, joins and ordering as the switch list, projected into
            // DataSpecCheckEntity.
            IQueryable<DataSpecCheckEntity> entities = (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                                                        where e.SpecId == request.Id && e.SpecType == request.Type
                                                        join s in CurrentContext.Set<DataSheetEntity>() on e.TableId equals s.Id
                                                        join t in CurrentContext.Set<TemplateEntity>() on s.Owner equals t.Id
                                                        select new DataSpecCheckEntity
                                                        {
                                                            LogId = request.Id,
                                                            Name = t.Name,
                                                            TableName = s.Name,
                                                            FieldId = e.Id
                                                        });
            entities = entities.OrderBy(e => e.FieldId);
            var count = await entities.CountAsync();

            // Same 1-based skip with clamping: PageIndex 2 and PageSize 10 give skip 10.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var Checks = await entities.Skip(skip).Take(request.PageSize).ToListAsync();
            return new PagingResult<DataSpecCheckEntity>(request.PageIndex, request.PageSize, count, Checks);
        }

        public async Task<PagingResult<DataSpecListEntity>> GetListListAsync(DataSpecPagingRequest request)
        {
            // Same filter, joins and ordering as the switch list, projected into
            // DataSpecListEntity.
            IQueryable<DataSpecListEntity> entities = (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                                                       where e.SpecId == request.Id && e.SpecType == request.Type
                                                       join s in CurrentContext.Set<DataSheetEntity>() on e.TableId equals s.Id
                                                       join t in CurrentContext.Set<TemplateEntity>() on s.Owner equals t.Id
                                                       select new DataSpecListEntity
                                                       {
                                                           LogId = request.Id,
                                                           Name = t.Name,
                                                           TableName = s.Name,
                                                           FieldId = e.Id
                                                       });
            entities = entities.OrderBy(e => e.FieldId);
            // The count covers every joined match, so it can be larger than the number of rows on
            // the page.
            var count = await entities.CountAsync();

            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var lists = await entities.Skip(skip).Take(request.PageSize).ToListAsync();
            return new PagingResult<DataSpecListEntity>(request.PageIndex, request.PageSize, count, lists);
        }

        /// <summary>
        /// Moves every field in the list onto one shared rule. The rule comes from the first row
        /// found with a negative SpecId among those fields; only rows of that row's SpecType are
        /// moved. If there is no such row, the method returns without changing anything.
        /// </summary>
        public async Task SwapReferenceAsync(IList<int> list)
        {
            // There is no ordering, so when several listed rows have a negative SpecId, the
            // database picks which one supplies both SpecId and SpecType.
            var item = await (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                             where e.SpecId < 0 && list.Contains(e.Id)
                             select e).FirstOrDefaultAsync();
            if (item == null)
            {
                // Returning here skips SaveAsync, so nothing is written.
                return;
            }
            // Rows are loaded with tracking, so setting SpecId here is persisted by the save
            // below. Rows of the listed fields with another SpecType keep their own spec.
            await (from e in CurrentContext.Set<TemplateFieldSpecEntity>()
                   where list.Contains(e.Id) && e.SpecType == item.SpecType
                   select e)
                  .ForEachAsync(e => e.SpecId = item.SpecId);
            // Called once, after every matching row has its new SpecId, so all the changes go
            // through a single save.
            await SaveAsync();
        }
    }
}
