/*
 * Brings a stored strategy and the rows it owns into line with an incoming StrategyEntity graph.
 * That graph covers charts with their data sources and each source's columns, tables, relations
 * and sort orders; data specs; links with their targets and target nodes; and data lists, which
 * are chart-source rows with ChartId 0 carrying the same four child kinds plus a type-1 hyperlink
 * action with nodes. The stored rows are read first without tracking, and incoming items are split
 * into new ones and ones whose Id matches a stored row. Before anything is added, the new rows are
 * counted to size two id generators, one for strategy rows and one for hyperlink rows. New parents
 * take ids before their children so each child's Owner can point at its parent. Matched rows are
 * updated, stored rows absent from the incoming graph are removed with their descendants through
 * key-only stubs, and the strategy itself is updated last with its creation fields left
 * unmodified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// Treats the incoming graph as the desired state. An item counts as new when its Id is 0
        /// for charts, data specs, data lists, chart data sources, their columns, tables, relations
        /// and sort orders, and data-list tables, relations and sort orders. It counts as new when
        /// its Id is 0 or below for links, targets, target nodes, data-list columns and hyperlink
        /// nodes. An item is kept when its Id is among the stored rows of the same parent. A
        /// nonzero Id that matches no stored row fits neither rule and is not added, updated or
        /// removed.
        /// </summary>
        public async Task UpdateStrategyEntityAsync(StrategyEntity entity)
        {
            // Stored rows are loaded with AsNoTracking, so they serve only as id snapshots and are
            // not tracked alongside the incoming objects or the removal stubs that carry the same
            // keys.
            var originCharts = await CurrentContext.Set<StrategyChartEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var chartIds = originCharts.Select(e => e.Id).ToList();
            // Chart data sources and data lists share the StrategyChartSourceEntity set. Chart
            // sources have ChartId above 0 and are owned by a chart, while data lists, loaded
            // further down, have ChartId 0 and are owned by the strategy directly.
            var chartDataSource = await CurrentContext.Set<StrategyChartSourceEntity>().AsNoTracking().Where(e => chartIds.Contains(e.Owner) && e.ChartId > 0).ToListAsync();
            var chartDataSourceIds = chartDataSource.Select(e => e.Id).ToList();
            // Columns, tables, relations and sort orders all point Owner at their data source's
            // Id, so one id list selects all four kinds. The same four sets are loaded again below
            // for data lists.
            var chartColumns = await CurrentContext.Set<StrategyChartSourceFieldEntity>().AsNoTracking().Where(e => chartDataSourceIds.Contains(e.Owner)).ToListAsync();
            var chartSources = await CurrentContext.Set<StrategyChartSourceTableEntity>().AsNoTracking().Where(e => chartDataSourceIds.Contains(e.Owner)).ToListAsync();
            var chartRelations = await CurrentContext.Set<StrategyChartSourceRelationEntity>().AsNoTracking().Where(e => chartDataSourceIds.Contains(e.Owner)).ToListAsync();
            var chartOrders = await CurrentContext.Set<StrategyChartSourceSortOrderEntity>().AsNoTracking().Where(e => chartDataSourceIds.Contains(e.Owner)).ToListAsync();
            var originDataSpecs = await CurrentContext.Set<StrategyDataSpecEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var dataSpecIds = originDataSpecs.Select(e => e.Id).ToList();
            // Links form a three-level tree: a link owns targets, and a target owns nodes, each
            // level keyed by the Id of the level above.
            var originLinks = await CurrentContext.Set<StrategyLinkEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            var linkIds = originLinks.Select(e => e.Id).ToList();
            var targets = await CurrentContext.Set<StrategyLinkTargetEntity>().AsNoTracking().Where(e => linkIds.Contains(e.Owner)).ToListAsync();
            var targetIds = targets.Select(e => e.Id).ToList();
            var nodes = await CurrentContext.Set<StrategyLinkTargetNodeEntity>().AsNoTracking().Where(e => targetIds.Contains(e.Owner)).ToListAsync();
            var originDataLists = await CurrentContext.Set<StrategyChartSourceEntity>().AsNoTracking().Where(e => e.Owner == entity.Id && e.ChartId == 0).ToListAsync();
            var dataListIds = originDataLists.Select(e => e.Id);
            var dataListColumns = await CurrentContext.Set<StrategyChartSourceFieldEntity>().AsNoTracking().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();
            var dataListSources = await CurrentContext.Set<StrategyChartSourceTableEntity>().AsNoTracking().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();
            var dataListRelations = await CurrentContext.Set<StrategyChartSourceRelationEntity>().AsNoTracking().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();
            var dataListOrders = await CurrentContext.Set<StrategyChartSourceSortOrderEntity>().AsNoTracking().Where(e => dataListIds.Contains(e.Owner)).ToListAsync();
            // Only type-1 hyperlinks owned by a data list are treated as that list's action; their
            // nodes are then loaded by hyperlink Id.
            var hyperLinks = await CurrentContext.Set<TemplateHyperLinkEntity>().AsNoTracking().Where(e => dataListIds.Contains(e.Owner) && e.HyperLinkType == 1).ToListAsync();
            var hyperLinkIds = hyperLinks.Select(e => e.Id);
            var hyperLinkNodes = await CurrentContext.Set<TemplateHyperLinkNodeEntity>().AsNoTracking().Where(e => hyperLinkIds.Contains(e.Owner)).ToListAsync();
            // Each incoming collection is split once here. The new items get ids below, and the
            // matched items are updated. Stored ids that are absent from the incoming collection
            // are removed.
            var addCharts = entity.Charts.Where(e => e.Id == 0).ToList();
            var updateCharts = entity.Charts.Where(e => chartIds.Contains(e.Id)).ToList();
            var addDataSpecs = entity.DataSpecs.Where(e => e.Id == 0).ToList();
            var updateDataSpecs = entity.DataSpecs.Where(e => dataSpecIds.Contains(e.Id)).ToList();
            var addLinks = entity.Links.Where(e => e.Id <= 0).ToList();
            var updateLinks = entity.Links.Where(e => linkIds.Contains(e.Id)).ToList();
            var addDataLists = entity.DataLists.Where(e => e.Id == 0).ToList();
            var updateDataLists = entity.DataLists.Where(e => dataListIds.Contains(e.Id)).ToList();
            // Totals the ids that new charts will draw from the generator. It adds one per chart
            // and one per data source. For each of the four child collections it also adds one per
            // data source where that collection is non-null, plus the collection's size. Example:
            // one new chart with two sources, where the first has 3 columns, 1 table, an empty
            // relation list and null sort orders, and the second has four empty lists. That gives
            // 1 + 2 + (2+3) + (2+1) + (2+0) + (1+0) = 14.
            var generateSeq = addCharts.Count + addCharts.Aggregate(0, (n, e) => n + e.DataSources.Count +
            (e.DataSources.Where(s => s.Columns != null).Aggregate(e.DataSources.Count(s => s.Columns != null), (m, f) => m + f.Columns.Count)) +
            (e.DataSources.Where(s => s.Sources != null).Aggregate(e.DataSources.Count(s => s.Sources != null), (m, f) => m + f.Sources.Count)) +
            (e.DataSources.Where(s => s.Relations != null).Aggregate(e.DataSources.Count(s => s.Relations != null), (m, f) => m + f.Relations.Count)) +
            (e.DataSources.Where(s => s.SortOrders != null).Aggregate(e.DataSources.Count(s => s.SortOrders != null), (m, f) => m + f.SortOrders.Count)));
            // For charts that already exist, only the new data sources are counted. Within each
            // collection, only new items are counted, and new columns count only when they have an
            // Expression. Each collection still adds its per-source non-null seed, as above.
            generateSeq = updateCharts.Aggregate(generateSeq, (n, c) => n + c.DataSources.Count(e => e.Id == 0)
             + (c.DataSources.Where(s => s.Columns != null).Select(s => s.Columns).Aggregate(c.DataSources.Count(s => s.Columns != null), (m, f) => m + f.Count(e => e.Id == 0 && !string.IsNullOrEmpty(e.Expression))))
             + (c.DataSources.Where(s => s.Sources != null).Select(s => s.Sources).Aggregate(c.DataSources.Count(s => s.Sources != null), (m, f) => m + f.Count(e => e.Id == 0)))
             + (c.DataSources.Where(s => s.Relations != null).Select(s => s.Relations).Aggregate(c.DataSources.Count(s => s.Relations != null), (m, f) => m + f.Count(e => e.Id == 0)))
             + (c.DataSources.Where(s => s.SortOrders != null).Select(s => s.SortOrders).Aggregate(c.DataSources.Count(s => s.SortOrders != null), (m, f) => m + f.Count(e => e.Id == 0))));
            generateSeq += addDataSpecs.Count;
            // Each new link adds one for itself, one per target and one per target node. Each kept
            // link adds its new targets and new nodes.
            generateSeq += addLinks.Count + addLinks.Aggregate(0, (n, c) => n + c.Targets.Count + c.Targets.Select(s => s.Nodes).Aggregate(c.Targets.Count(s => s.Nodes != null), (m, f) => m + f.Count));
            generateSeq = updateLinks.Aggregate(generateSeq, (n, c) => n + c.Targets.Count(e => e.Id <= 0) + (c.Targets.Select(s => s.Nodes).Aggregate(c.Targets.Count(s => s.Nodes != null), (m, f) => m + f.Count(e => e.Id <= 0))));
            // New data lists count every column, table, relation and sort order. Kept data lists
            // count only their new children, using the same Id tests as the add code further down.
            generateSeq += addDataLists.Count + addDataLists.Aggregate(0, (n, e) => n + e.Columns.Count + e.Sources.Count + e.Relations.Count + e.SortOrders.Count);
            generateSeq = updateDataLists.Aggregate(generateSeq, (n, c) => n + c.Columns.Count(e => e.Id <= 0)
            + c.Sources.Count(e => e.Id <= 0)
            + c.Relations.Count(e => e.Id <= 0)
            + c.SortOrders.Count(e => e.Id == 0));
            // Hyperlink ids come from their own count. It adds one action per new data list plus
            // that action's nodes, and the new nodes of kept data lists.
            var generateHyperLinkSeq = addDataLists.Count + addDataLists.Aggregate(0, (n, e) => n + e.Action.Nodes.Count);
            generateHyperLinkSeq = updateDataLists.Aggregate(generateHyperLinkSeq, (n, c) => n + c.Action.Nodes.Count(e => e.Id <= 0));
            // The two counts above are passed to CreateGenerator for the strategy family and the
            // hyperlink family. Every generator.Next() and hyperLinkseq.Next() call below draws
            // from these generators.
            var generator = CreateGenerator<StrategyEntity>(generateSeq);
            var hyperLinkseq = CreateGenerator<TemplateHyperLinkEntity>(generateHyperLinkSeq);
            if (addCharts.Any())
            {
                // Any here is used only for its side effect. The lambda returns true, so All
                // visits every element and assigns each a fresh Id and the owning strategy.
                addCharts.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                // Chart ids are set before the loop below, because each data source copies its
                // chart's Id into Owner.
                await AddRangeAsync(addCharts);
                foreach (var addChart in addCharts)
                {
                    var chartId = addChart.Id;
                    if (addChart.DataSources.Any())
                    {
                        addChart.DataSources.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = chartId;
                            return true;
                        });
                        foreach (var addSource in addChart.DataSources)
                        {
                            var sourceId = addSource.Id;
                            // Only columns with a non-empty Expression receive an id and are
                            // added. Columns without one are left out of the stored graph.
                            if (addSource.Columns.Any(e => !string.IsNullOrEmpty(e.Expression)))
                            {
                                addSource.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)).All(e =>
                                {
                                    e.Id = generator.Next();
                                    e.Owner = sourceId;
                                    return true;
                                });
                                await AddRangeAsync(addSource.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)));
                            }
                            if (addSource.Sources.Any())
                            {
                                addSource.Sources.All(e =>
                                {
                                    e.Id = generator.Next();
                                    e.Owner = sourceId;
                                    return true;
                                });
                                await AddRangeAsync(addSource.Sources);
                            }
                            if (addSource.Relations.Any())
                            {
                                addSource.Relations.All(e =>
                                {
                                    e.Id = generator.Next();
                                    e.Owner = sourceId;
                                    return true;
                                });
                                await AddRangeAsync(addSource.Relations);
                            }
                            if (addSource.SortOrders.Any())
                            {
                                addSource.SortOrders.All(e =>
                                {
                                    e.Id = generator.Next();
                                    e.Owner = sourceId;
                                    return true;
                                });
                                await AddRangeAsync(addSource.SortOrders);
                            }
                            addSource.Owner = chartId;
                            // The data source is added after its children, once its own Id and
                            // chart Owner are set.
                            await AddAsync(addSource);
                        }
                    }
                }
            }
            // These lists collect ids to remove and entities to update across all kept charts, and
            // they are applied in batches after the loop.
            var removeColumnList = new List<int> { };
            var removeSourceList = new List<int> { };
            var removeRelationList = new List<int> { };
            var removeOrderList = new List<int> { };
            var removeDataSourceList = new List<int> { };
            var updateColumnList = new List<StrategyChartSourceFieldEntity> { };
            var updateSourceList = new List<StrategyChartSourceTableEntity> { };
            var updateRelationList = new List<StrategyChartSourceRelationEntity> { };
            var updateOrderList = new List<StrategyChartSourceSortOrderEntity> { };
            var updateDataSourcesList = new List<StrategyChartSourceEntity> { };
            foreach (var chart in updateCharts)
            {
                chart.Owner = entity.Id;
                // Holds the stored data source ids of this chart, used both to recognise kept
                // sources and to find the ones dropped from the incoming chart.
                var originDataSources = chartDataSource.Where(e => e.Owner == chart.Id)
                    .Select(e => e.Id).ToList();
                var addDataSources = chart.DataSources.Where(e => e.Id == 0).ToList();
                var updateDataSources = chart.DataSources.Where(e => originDataSources.Contains(e.Id)).ToList();
                if (addDataSources.Any())
                {
                    foreach (var addSource in addDataSources)
                    {
                        // The new source's id is drawn before its children's, so each child can
                        // take it as Owner. The id is written back to the source only after the
                        // children are added.
                        var sourceId = generator.Next();
                        if (addSource.Columns.Any(e => !string.IsNullOrEmpty(e.Expression)))
                        {
                            addSource.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)).All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = sourceId;
                                return true;
                            });
                            await AddRangeAsync(addSource.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)));
                        }
                        if (addSource.Sources.Any())
                        {
                            addSource.Sources.All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = sourceId;
                                return true;
                            });
                            await AddRangeAsync(addSource.Sources);
                        }
                        if (addSource.Relations.Any())
                        {
                            addSource.Relations.All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = sourceId;
                                return true;
                            });
                            await AddRangeAsync(addSource.Relations);
                        }
                        if (addSource.SortOrders.Any())
                        {
                            addSource.SortOrders.All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = sourceId;
                                return true;
                            });
                            await AddRangeAsync(addSource.SortOrders);
                        }
                        addSource.Id = sourceId;
                        addSource.Owner = chart.Id;
                        await AddAsync(addSource);
                    }
                }

                // Narrows the stored child rows to the kept data sources, so each kept source is
                // compared only against its own stored columns, tables, relations and sort orders.
                var updateDataSourceIds = updateDataSources.Select(e => e.Id).ToList();
                var originColumnList = chartColumns.Where(e => updateDataSourceIds.Contains(e.Owner)).ToList();
                var originSourceList = chartSources.Where(e => updateDataSourceIds.Contains(e.Owner)).ToList();
                var originRelationList = chartRelations.Where(e => updateDataSourceIds.Contains(e.Owner)).ToList();
                var originOrderList = chartOrders.Where(e => updateDataSourceIds.Contains(e.Owner)).ToList();

                foreach (var addSource in updateDataSources)
                {
                    addSource.Owner = chart.Id;
                    var dataSourceId = addSource.Id;
                    // New columns in a kept source follow the same Expression rule as new sources.
                    // Those without an Expression keep Id 0 and are not stored.
                    var addSourceColumns = addSource.Columns.Where(e => e.Id == 0 && !string.IsNullOrEmpty(e.Expression)).ToList();
                    if (addSourceColumns.Any())
                    {
                        addSourceColumns.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = dataSourceId;
                            return true;
                        });
                        await AddRangeAsync(addSourceColumns);
                    }

                    var addSources = addSource.Sources.Where(e => e.Id == 0).ToList();
                    if (addSources.Any())
                    {
                        addSources.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = dataSourceId;
                            return true;
                        });
                        await AddRangeAsync(addSources);
                    }

                    var addSourceRelations = addSource.Relations.Where(e => e.Id == 0).ToList();
                    if (addSourceRelations.Any())
                    {
                        addSourceRelations.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = dataSourceId;
                            return true;
                        });
                        await AddRangeAsync(addSourceRelations);
                    }

                    var addSourceOrders = addSource.SortOrders.Where(e => e.Id == 0).ToList();
                    if (addSourceOrders.Any())
                    {
                        addSourceOrders.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = dataSourceId;
                            return true;
                        });
                        await AddRangeAsync(addSourceOrders);
                    }

                    // The new children above already carry generated ids, but those ids are not in
                    // these stored lists. So the comparisons below neither remove nor update them.
                    var originColumns = originColumnList.Where(e => e.Owner == dataSourceId).Select(e => e.Id).ToList();
                    var originSources = originSourceList.Where(e => e.Owner == dataSourceId).Select(e => e.Id).ToList();
                    var originRelations = originRelationList.Where(e => e.Owner == dataSourceId).Select(e => e.Id).ToList();
                    var originOrders = originOrderList.Where(e => e.Owner == dataSourceId).Select(e => e.Id).ToList();
                    // Example: the stored columns are 11, 12 and 13, and the incoming columns are
                    // 11 and 13 with this source as Owner, plus a new one. Column 12 is removed,
                    // and 11 and 13 are updated. An incoming child whose Owner is another source
                    // is not counted as present in this source.
                    var removeColumns = originColumns.Except(addSource.Columns.Where(e => e.Id != 0 && e.Owner == dataSourceId).Select(e => e.Id)).ToList();
                    removeColumnList.AddRange(removeColumns);
                    updateColumnList.AddRange(addSource.Columns.Where(e => originColumns.Contains(e.Id)));
                    removeSourceList.AddRange(originSources.Except(addSource.Sources.Where(e => e.Id != 0 && e.Owner == dataSourceId).Select(e => e.Id)));
                    updateSourceList.AddRange(addSource.Sources.Where(e => originSources.Contains(e.Id)));
                    removeRelationList.AddRange(originRelations.Except(addSource.Relations.Where(e => e.Id != 0 && e.Owner == dataSourceId).Select(e => e.Id)));
                    updateRelationList.AddRange(addSource.Relations.Where(e => originRelations.Contains(e.Id)));
                    removeOrderList.AddRange(originOrders.Except(addSource.SortOrders.Where(e => e.Id != 0 && e.Owner == dataSourceId).Select(e => e.Id)));
                    updateOrderList.AddRange(addSource.SortOrders.Where(e => originOrders.Contains(e.Id)));
                }
                updateDataSourcesList.AddRange(updateDataSources);
                // Stored sources of this chart that no longer appear in the incoming chart are
                // removed with all their columns, tables, relations and sort orders.
                var removeUpdateDataSources = originDataSources.Except(chart.DataSources.Where(e => e.Id != 0).Select(e => e.Id));
                var removeUpdateColumns = chartColumns.Where(e => removeUpdateDataSources.Contains(e.Owner));
                var removeUpdateSources = chartSources.Where(e => removeUpdateDataSources.Contains(e.Owner));
                var removeUpdateRelations = chartRelations.Where(e => removeUpdateDataSources.Contains(e.Owner));
                var removeUpdateOrders = chartOrders.Where(e => removeUpdateDataSources.Contains(e.Owner));
                removeColumnList.AddRange(removeUpdateColumns.Select(e => e.Id));
                removeSourceList.AddRange(removeUpdateSources.Select(e => e.Id));
                removeRelationList.AddRange(removeUpdateRelations.Select(e => e.Id));
                removeOrderList.AddRange(removeUpdateOrders.Select(e => e.Id));
                removeDataSourceList.AddRange(removeUpdateDataSources);
            }
            // Updates for kept chart rows are staged together after every kept chart has been
            // walked, ending with the charts themselves.
            UpdateRange(updateColumnList);
            UpdateRange(updateSourceList);
            UpdateRange(updateRelationList);
            UpdateRange(updateOrderList);
            UpdateRange(updateDataSourcesList);
            UpdateRange(updateCharts);
            // Stored charts whose id is absent from the incoming charts are removed. Their data
            // sources and those sources' children are gathered next.
            var removeCharts = chartIds.Except(entity.Charts.Where(e => e.Id != 0).Select(e => e.Id));

            var removeDataSources = chartDataSource.Where(e => removeCharts.Contains(e.Owner)).Select(e => e.Id).ToList();
            var removeDataColumns = chartColumns.Where(e => removeDataSources.Contains(e.Owner));
            var removeSources = chartSources.Where(e => removeDataSources.Contains(e.Owner));
            var removeRelations = chartRelations.Where(e => removeDataSources.Contains(e.Owner));
            var removeOrders = chartOrders.Where(e => removeDataSources.Contains(e.Owner));
            removeColumnList.AddRange(removeDataColumns.Select(e => e.Id));
            removeSourceList.AddRange(removeSources.Select(e => e.Id));
            removeRelationList.AddRange(removeRelations.Select(e => e.Id));
            removeOrderList.AddRange(removeOrders.Select(e => e.Id));
            removeDataSourceList.AddRange(removeDataSources);
            // Removals use new entities carrying only the key, so no stored row has to be loaded
            // or tracked first. Children are staged before their data sources, and data sources
            // before their charts.
            RemoveRange(removeColumnList.Select(e => new StrategyChartSourceFieldEntity { Id = e }));
            RemoveRange(removeSourceList.Select(e => new StrategyChartSourceTableEntity { Id = e }));
            RemoveRange(removeRelationList.Select(e => new StrategyChartSourceRelationEntity { Id = e }));
            RemoveRange(removeOrderList.Select(e => new StrategyChartSourceSortOrderEntity { Id = e }));
            RemoveRange(removeDataSourceList.Select(e => new StrategyChartSourceEntity { Id = e }));
            
            RemoveRange(removeCharts.Select(e => new StrategyChartEntity { Id = e }));

            // Data specs are a flat list. Stored ids not sent back are removed, matched ones are
            // updated, and new ones get ids owned by the strategy.
            var removeDataSpecs = dataSpecIds.Except(entity.DataSpecs.Where(e => e.Id != 0).Select(e => e.Id).ToList());
            RemoveRange(removeDataSpecs.Select(id => new StrategyDataSpecEntity { Id = id }));
            UpdateRange(updateDataSpecs);
            if (addDataSpecs.Any())
            {
                addDataSpecs.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(addDataSpecs);
            }


            // New links follow the chart pattern: the link gets its id first, then its targets,
            // then each target's nodes. Each target is added after its nodes.
            if (addLinks.Any())
            {
                addLinks.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(addLinks);
                foreach (var link in addLinks)
                {
                    var linkId = link.Id;
                    if (link.Targets.Any())
                    {
                        link.Targets.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = linkId;
                            return true;
                        });

                        foreach (var addTarget in link.Targets)
                        {
                            var targetId = addTarget.Id;
                            if (addTarget.Nodes.Any())
                            {
                                addTarget.Nodes.All(e =>
                                {
                                    e.Id = generator.Next();
                                    e.Owner = targetId;
                                    return true;
                                });
                                await AddRangeAsync(addTarget.Nodes);
                            }
                            addTarget.Owner = linkId;
                            await AddAsync(addTarget);
                        }
                    }
                }
            }
            var removeNodeList = new List<int> { };
            var removeTargetList = new List<int> { };
            var updateNodeList = new List<StrategyLinkTargetNodeEntity> { };
            var updateTargetList = new List<StrategyLinkTargetEntity> { };
            // For kept links, targets and nodes are compared with the stored rows in the same way
            // as data sources and their children are for kept charts.
            foreach (var link in updateLinks)
            {
                link.Owner = entity.Id;
                var originTargets = targets.Where(e => e.Owner == link.Id).Select(e => e.Id).ToList();
                var addTargets = link.Targets.Where(e => e.Id <= 0).ToList();
                var updateTargets = link.Targets.Where(e => originTargets.Contains(e.Id)).ToList();
                if (addTargets.Any())
                {
                    foreach (var addTarget in addTargets)
                    {
                        // The target id is drawn before its nodes are numbered, so the nodes can
                        // point Owner at it. The id is written to the target afterwards.
                        var targetId = generator.Next();
                        if (addTarget.Nodes.Any())
                        {
                            addTarget.Nodes.All(e =>
                            {
                                e.Id = generator.Next();
                                e.Owner = targetId;
                                return true;
                            });
                            await AddRangeAsync(addTarget.Nodes);
                        }
                        addTarget.Id = targetId;
                        addTarget.Owner = link.Id;
                        await AddAsync(addTarget);
                    }
                }
                // Holds only the stored nodes of the kept targets, so each target is compared only
                // against its own stored nodes.
                var updateTargetIds = updateTargets.Select(e => e.Id).ToList();
                var originNodeList = nodes.Where(e => updateTargetIds.Contains(e.Owner)).ToList();
                foreach (var addTarget in updateTargets)
                {
                    addTarget.Owner = link.Id;
                    var targetId = addTarget.Id;
                    var addNodes = addTarget.Nodes.Where(e => e.Id <= 0).ToList();
                    if (addNodes.Any())
                    {
                        addNodes.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = targetId;
                            return true;
                        });
                        await AddRangeAsync(addNodes);
                    }
                    var originNodes = originNodeList.Where(e => e.Owner == targetId).Select(e => e.Id).ToList();
                    // A stored node is removed when no incoming node of this target carries its id
                    // with this target as Owner. Nodes that have just been added carry new ids and
                    // are unaffected.
                    var removeTargetNodes = originNodes.Except(addTarget.Nodes.Where(e => e.Id != 0 && e.Owner == targetId).Select(e => e.Id)).ToList();
                    removeNodeList.AddRange(removeTargetNodes);
                    updateNodeList.AddRange(addTarget.Nodes.Where(e => originNodes.Contains(e.Id)));
                    updateTargetList.Add(addTarget);
                }

                // Stored targets missing from the incoming link are removed together with their
                // nodes.
                var removeUpdateTargets = originTargets.Except(link.Targets.Where(e => e.Id != 0).Select(e => e.Id));
                var removeUpdateNodes = nodes.Where(e => removeUpdateTargets.Contains(e.Owner));
                removeNodeList.AddRange(removeUpdateNodes.Select(e => e.Id));
                removeTargetList.AddRange(removeUpdateTargets);
            }
            UpdateRange(updateNodeList);
            UpdateRange(updateTargetList);
            UpdateRange(updateLinks);

            // Links dropped from the incoming strategy are removed after their targets and those
            // targets' nodes.
            var removeLinks = linkIds.Except(entity.Links.Where(e => e.Id != 0).Select(e => e.Id));

            var removeTargets = targets.Where(e => removeLinks.Contains(e.Owner)).Select(e => e.Id).ToList();
            var removeNodes = nodes.Where(e => removeTargets.Contains(e.Owner));
            removeNodeList.AddRange(removeNodes.Select(e => e.Id));
            removeTargetList.AddRange(removeTargets);
            RemoveRange(removeNodeList.Select(e => new StrategyLinkTargetNodeEntity { Id = e }));
            RemoveRange(removeTargetList.Select(e => new StrategyLinkTargetEntity { Id = e }));
            RemoveRange(removeLinks.Select(e => new StrategyLinkEntity { Id = e }));

            // New data lists get ChartId 0 so the next load classifies them as data lists rather
            // than chart sources. They are added before their children.
            if (addDataLists.Any())
            {
                addDataLists.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    e.ChartId = 0;
                    return true;
                });
                await AddRangeAsync(addDataLists);
                foreach (var addDataList in addDataLists)
                {
                    var sourceId = addDataList.Id;
                    var nodeList = addDataList.Action.Nodes;
                    if (addDataList.Columns.Any(e => !string.IsNullOrEmpty(e.Expression)))
                    {
                        // Hyperlink nodes refer to columns through FromField. When a new column
                        // receives its generated id, the nodes that held its old id are rewritten
                        // to the new one. Example: a column sent with Id -3 and a node with
                        // FromField -3 both end up with FromField 1050 if the generator yields
                        // 1050.
                        foreach (var item in addDataList.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)))
                        {
                            var addDataListColumnId = generator.Next();
                            nodeList.Where(e => e.FromField == item.Id).All(e =>
                            {
                                e.FromField = addDataListColumnId;
                                return true;
                            });
                            item.Id = addDataListColumnId;
                            item.Owner = sourceId;
                        }
                        await AddRangeAsync(addDataList.Columns.Where(e => !string.IsNullOrEmpty(e.Expression)));
                    }
                    if (addDataList.Action != null)
                    {
                        // The action is numbered from the hyperlink generator, owned by the data
                        // list and marked as type 1, so the next update finds it through the
                        // type-1 filter.
                        addDataList.Action.Id = hyperLinkseq.Next();
                        addDataList.Action.Owner = sourceId;
                        addDataList.Action.HyperLinkType = 1;
                        // This runs after the column remapping above, so nodes pointing at newly
                        // created columns now have a positive FromField. Nodes with a field still
                        // at 0 or below are not added.
                        var addNodes = addDataList.Action.Nodes.Where(e => e.Id <= 0 && e.FromField > 0 && e.DestField > 0).ToList();
                        if (addNodes.Any())
                        {
                            addNodes.All(e =>
                            {
                                e.Id = hyperLinkseq.Next();
                                e.Owner = addDataList.Action.Id;
                                return true;
                            });
                            await AddRangeAsync(addNodes);
                        }
                        await AddAsync(addDataList.Action);
                    }
                    if (addDataList.Sources.Any())
                    {
                        addDataList.Sources.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = sourceId;
                            return true;
                        });
                        await AddRangeAsync(addDataList.Sources);
                    }
                    if (addDataList.Relations.Any())
                    {
                        addDataList.Relations.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = sourceId;
                            return true;
                        });
                        await AddRangeAsync(addDataList.Relations);
                    }
                    if (addDataList.SortOrders.Any())
                    {
                        addDataList.SortOrders.All(e =>
                        {
                            e.Id = generator.Next();
                            e.Owner = sourceId;
                            return true;
                        });
                        await AddRangeAsync(addDataList.SortOrders);
                    }
                    // The data list row is added last, after its columns, action, tables,
                    // relations and sort orders.
                    await AddAsync(addDataList);
                }
            }


            // The data-list lists mirror the chart lists above and add two more: hyperlink nodes
            // to remove, and actions with their nodes to update.
            var removeDataListColumnList = new List<int> { };
            var removeDataListSourceList = new List<int> { };
            var removeDataListRelationList = new List<int> { };
            var removeDataListOrderList = new List<int> { };
            var removeHyperLinkNodeList = new List<int> { };
            var updateDataListList = new List<StrategyChartSourceEntity> { };
            var updateHyperLinkList = new List<TemplateHyperLinkEntity> { };
            var updateDataListColumnList = new List<StrategyChartSourceFieldEntity> { };
            var updateDataListSourceList = new List<StrategyChartSourceTableEntity> { };
            var updateDataListRelationList = new List<StrategyChartSourceRelationEntity> { };
            var updateDataListOrderList = new List<StrategyChartSourceSortOrderEntity> { };
            var updateHyperLinkNodeList = new List<TemplateHyperLinkNodeEntity> { };
            var updateDataListIds = updateDataLists.Select(e => e.Id).ToList();
            var originDataListColumnList = dataListColumns.Where(e => updateDataListIds.Contains(e.Owner)).ToList();
            var originDataListSourceList = dataListSources.Where(e => updateDataListIds.Contains(e.Owner)).ToList();
            var originDataListRelationList = dataListRelations.Where(e => updateDataListIds.Contains(e.Owner)).ToList();
            var originDataListOrderList = dataListOrders.Where(e => updateDataListIds.Contains(e.Owner)).ToList();
            // Stored actions and their nodes are narrowed to the kept data lists. Each kept list's
            // nodes are later picked out by its Action.Id.
            var originHyperLinkList = hyperLinks.Where(e => updateDataListIds.Contains(e.Owner)).ToList();
            var originHyperLinkListIds = originHyperLinkList.Select(e => e.Id);
            var originHyperLinkNodeList = hyperLinkNodes.Where(e => originHyperLinkListIds.Contains(e.Owner)).ToList();
            foreach (var dataList in updateDataLists)
            {
                var dataListId = dataList.Id;
                dataList.Owner = entity.Id;
                // New columns of a kept data list are numbered one at a time. Each node that held
                // a column's old id in FromField is rewritten to the new id before the nodes are
                // examined.
                var addDataListColumnList = dataList.Columns.Where(e => e.Id <= 0 && !string.IsNullOrEmpty(e.Expression)).ToList();
                if (addDataListColumnList.Any())
                {
                    foreach (var item in addDataListColumnList)
                    {
                        var addDataListColumnId = generator.Next();
                        dataList.Action.Nodes.Where(e => e.FromField == item.Id).All(e =>
                        {
                            e.FromField = addDataListColumnId;
                            return true;
                        });
                        item.Id = addDataListColumnId;
                        item.Owner = dataListId;
                    }
                    await AddRangeAsync(addDataListColumnList);
                }
                // New action nodes of a kept data list are owned by the Id its incoming Action
                // carries. They are added only when both FromField and DestField are positive.
                var addNodes = dataList.Action.Nodes.Where(e => e.Id <= 0 && e.FromField > 0 && e.DestField > 0).ToList();
                if (addNodes.Any())
                {
                    addNodes.All(e =>
                    {
                        e.Id = hyperLinkseq.Next();
                        e.Owner = dataList.Action.Id;
                        return true;
                    });
                    await AddRangeAsync(addNodes);
                }
                // For kept data lists, new tables, relations and sort orders are recognised by Id
                // 0. Columns and hyperlink nodes use Id 0 or below.
                var addDataListSourceList = dataList.Sources.Where(e => e.Id == 0).ToList();
                if (addDataListSourceList.Any())
                {
                    addDataListSourceList.All(e =>
                    {
                        e.Id = generator.Next();
                        e.Owner = dataListId;
                        return true;
                    });
                    await AddRangeAsync(addDataListSourceList);
                }

                var addDataListRelationList = dataList.Relations.Where(e => e.Id == 0).ToList();
                if (addDataListRelationList.Any())
                {
                    addDataListRelationList.All(e =>
                    {
                        e.Id = generator.Next();
                        e.Owner = dataListId;
                        return true;
                    });
                    await AddRangeAsync(addDataListRelationList);
                }

                var addDataListOrderList = dataList.SortOrders.Where(e => e.Id == 0).ToList();
                if (addDataListOrderList.Any())
                {
                    addDataListOrderList.All(e =>
                    {
                        e.Id = generator.Next();
                        e.Owner = dataListId;
                        return true;
                    });
                    await AddRangeAsync(addDataListOrderList);
                }

                var originColumns = originDataListColumnList.Where(e => e.Owner == dataListId).Select(e => e.Id).ToList();
                var originSources = originDataListSourceList.Where(e => e.Owner == dataListId).Select(e => e.Id).ToList();
                var originRelations = originDataListRelationList.Where(e => e.Owner == dataListId).Select(e => e.Id).ToList();
                var originOrders = originDataListOrderList.Where(e => e.Owner == dataListId).Select(e => e.Id).ToList();
                // Holds the stored nodes of this list's action, found by the Action.Id sent with
                // the incoming data list.
                var originHyperLinkNodes = originHyperLinkNodeList.Where(e => e.Owner == dataList.Action.Id).Select(e => e.Id).ToList();

                var removeColumns = originColumns.Except(dataList.Columns.Where(e => e.Id != 0 && e.Owner == dataListId).Select(e => e.Id)).ToList();
                removeDataListColumnList.AddRange(removeColumns);
                updateDataListColumnList.AddRange(dataList.Columns.Where(e => originColumns.Contains(e.Id)));
                removeDataListSourceList.AddRange(originSources.Except(dataList.Sources.Where(e => e.Id != 0 && e.Owner == dataListId).Select(e => e.Id)));
                updateDataListSourceList.AddRange(dataList.Sources.Where(e => originSources.Contains(e.Id)));
                removeDataListRelationList.AddRange(originRelations.Except(dataList.Relations.Where(e => e.Id != 0 && e.Owner == dataListId).Select(e => e.Id)));
                updateDataListRelationList.AddRange(dataList.Relations.Where(e => originRelations.Contains(e.Id)));
                removeDataListOrderList.AddRange(originOrders.Except(dataList.SortOrders.Where(e => e.Id != 0 && e.Owner == dataListId).Select(e => e.Id)));
                updateDataListOrderList.AddRange(dataList.SortOrders.Where(e => originOrders.Contains(e.Id)));
                // Action nodes follow the same keep-or-remove rule as the other children, with the
                // action's Id as the expected Owner.
                removeHyperLinkNodeList.AddRange(originHyperLinkNodes.Except(dataList.Action.Nodes.Where(e => e.Id != 0 && e.Owner == dataList.Action.Id).Select(e => e.Id)));
                updateHyperLinkNodeList.AddRange(dataList.Action.Nodes.Where(e => originHyperLinkNodes.Contains(e.Id)));
                updateDataListList.Add(dataList);
                // Each kept data list's action is staged for update as a whole, alongside the list
                // itself.
                updateHyperLinkList.Add(dataList.Action);
            }

            UpdateRange(updateDataListColumnList);
            UpdateRange(updateDataListSourceList);
            UpdateRange(updateDataListRelationList);
            UpdateRange(updateDataListOrderList);
            UpdateRange(updateDataListList);
            UpdateRange(updateHyperLinkList);
            UpdateRange(updateHyperLinkNodeList);

            // Stored data lists absent from the incoming strategy are removed. So are their
            // columns, tables, relations and sort orders, their type-1 actions and those actions'
            // nodes.
            var removeDataLists = dataListIds.Except(entity.DataLists.Where(e => e.Id != 0).Select(e => e.Id));

            var removeHyperLinks = hyperLinks.Where(e => removeDataLists.Contains(e.Owner) && e.HyperLinkType == 1).Select(e => e.Id).ToList();
            var removeHyperLinkNodes = hyperLinkNodes.Where(e => removeHyperLinks.Contains(e.Owner));

            var removeDataListColumns = dataListColumns.Where(e => removeDataLists.Contains(e.Owner));
            var removeDataListSources = dataListSources.Where(e => removeDataLists.Contains(e.Owner));
            var removeDataListRelations = dataListRelations.Where(e => removeDataLists.Contains(e.Owner));
            var removeDataListOrders = dataListOrders.Where(e => removeDataLists.Contains(e.Owner));

            removeDataListColumnList.AddRange(removeDataListColumns.Select(e => e.Id));
            removeDataListSourceList.AddRange(removeDataListSources.Select(e => e.Id));
            removeDataListRelationList.AddRange(removeDataListRelations.Select(e => e.Id));
            removeDataListOrderList.AddRange(removeDataListOrders.Select(e => e.Id));
            removeHyperLinkNodeList.AddRange(removeHyperLinkNodes.Select(e => e.Id));
            RemoveRange(removeDataListColumnList.Select(e => new StrategyChartSourceFieldEntity { Id = e }));
            RemoveRange(removeDataListSourceList.Select(e => new StrategyChartSourceTableEntity { Id = e }));
            RemoveRange(removeDataListRelationList.Select(e => new StrategyChartSourceRelationEntity { Id = e }));
            RemoveRange(removeDataListOrderList.Select(e => new StrategyChartSourceSortOrderEntity { Id = e }));
            RemoveRange(removeHyperLinkNodeList.Select(e => new TemplateHyperLinkNodeEntity { Id = e }));

            // Data lists and their actions are staged for removal after every child row, including
            // the hyperlink nodes.
            RemoveRange(removeDataLists.Select(e => new StrategyChartSourceEntity { Id = e }));
            RemoveRange(removeHyperLinks.Select(e => new TemplateHyperLinkEntity { Id = e }));
            // The strategy itself is updated last. CreateUser and CreateDate are marked unmodified
            // on the returned entry so their stored values stay as they are.
            var current = this.Update(entity);
            current.Property(e => e.CreateUser).IsModified = false;
            current.Property(e => e.CreateDate).IsModified = false;

            await Task.CompletedTask;
        }

    }
}
