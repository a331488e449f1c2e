/*
 * Loads one chart source and its related rows as a read-only graph, with change tracking off for
 * every query. It takes the first entity matching the caller's predicate, then fills its columns,
 * tables, relations and sort orders by owner id, then its link and that link's nodes. The queries
 * run one after another on the shared context, since each child query needs the parent's id.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Zennemex.Renvevio.Sql;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository
        : RepositoryBase, IStrategyRepository, IRepositoryBase
    {
        public async Task<StrategyChartSourceEntity> GetStrategyDataListEntityAsync(Expression<Func<StrategyChartSourceEntity, bool>> predicate)
        {
            var entity = await CurrentContext.Set<StrategyChartSourceEntity>()
                .AsNoTracking<StrategyChartSourceEntity>()
                .Where(predicate)
                .FirstOrDefaultAsync();

            // When nothing matches, null is returned and none of the child queries run.
            if (entity == null)
            {
                return null;
            }
            // Each child list comes back empty, not null, when no rows carry this owner id.
            entity.Columns = await CurrentContext.Set<StrategyChartSourceFieldEntity>()
                .AsNoTracking<StrategyChartSourceFieldEntity>()
                .Where(e => e.Owner == entity.Id)
                .ToListAsync();
            entity.Sources = await CurrentContext.Set<StrategyChartSourceTableEntity>()
                .AsNoTracking<StrategyChartSourceTableEntity>()
                .Where(e => e.Owner == entity.Id)
                .ToListAsync();
            entity.Relations = await CurrentContext.Set<StrategyChartSourceRelationEntity>()
                .AsNoTracking<StrategyChartSourceRelationEntity>()
                .Where(e => e.Owner == entity.Id)
                .ToListAsync();
            entity.SortOrders = await CurrentContext.Set<StrategyChartSourceSortOrderEntity>()
                .AsNoTracking<StrategyChartSourceSortOrderEntity>()
                .Where(e => e.Owner == entity.Id)
                .ToListAsync();
            // Only the data-list link (type 1, as UpdateStrategyEntityAsync stores it) is loaded;
            // if several exist, one is taken and the rest are ignored.
            entity.Action = await CurrentContext.Set<TemplateHyperLinkEntity>()
                .AsNoTracking<TemplateHyperLinkEntity>()
                .Where(e => e.Owner == entity.Id && e.HyperLinkType == (int)HyperLinkType.DataList)
                .FirstOrDefaultAsync();
            // With no link, the entity is returned with Action null, and no node query runs.
            if (entity.Action == null)
            {
                return entity;
            }
            entity.Action.Nodes = await CurrentContext.Set<TemplateHyperLinkNodeEntity>()
                .AsNoTracking<TemplateHyperLinkNodeEntity>()
                .Where(e => e.Owner == entity.Action.Id)
                .ToListAsync();
            // Example: "3,,7" splits to "3" and "7" because empty pieces are dropped, then parses
            // to [3, 7]. A non-numeric piece makes int.Parse throw. A blank value leaves
            // PreviewFields unset.
            if (!string.IsNullOrWhiteSpace(entity.Action.PreviewField))
            {
                entity.Action.PreviewFields = entity.Action.PreviewField.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse)
                    .ToList();
            }
            return entity;
        }
    }
}
