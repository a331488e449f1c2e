namespace Renvevio.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Zennemex.Renvevio.Sql.Ast;
    using Zennemex.Renvevio.Sql.Parser;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.Extensions.Logging;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;
    using Renvevio.Logging;
    using Renvevio.Options;

    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// Returns the first strategy that matches the predicate, with its charts, links and data
        /// specs loaded, or null if none matches. The graph is loaded with AsNoTracking and with
        /// global query filters bypassed, so later changes to it need explicit Update or Remove
        /// calls.
        /// </summary>
        public async Task<StrategyEntity> GetStrategyEntityAsync(Expression<Func<StrategyEntity, bool>> predicate)
        {
            // The child collections are not mapped navigations, so each is loaded by the sibling
            // loaders: charts with their data sources, links with their targets and nodes, and
            // the data lists (the strategy's chart sources that belong to no chart).
            StrategyEntity targetEntity = await CurrentContext.Set<StrategyEntity>()
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(predicate)
                .FirstOrDefaultAsync();
            if (targetEntity == null)
            {
                return null;
            }

            var chartIds = await CurrentContext.Set<StrategyChartEntity>().IgnoreQueryFilters().AsNoTracking()
                .Where(e => e.Owner == targetEntity.Id).Select(e => e.Id).ToListAsync();
            targetEntity.Charts = new List<StrategyChartEntity>();
            foreach (var chartId in chartIds)
            {
                targetEntity.Charts.Add(await GetStrategyChartEntityAsync(e => e.Id == chartId));
            }

            targetEntity.DataSpecs = await CurrentContext.Set<StrategyDataSpecEntity>().IgnoreQueryFilters().AsNoTracking()
                .Where(e => e.Owner == targetEntity.Id).ToListAsync();

            var linkIds = await CurrentContext.Set<StrategyLinkEntity>().IgnoreQueryFilters().AsNoTracking()
                .Where(e => e.Owner == targetEntity.Id).Select(e => e.Id).ToListAsync();
            targetEntity.Links = new List<StrategyLinkEntity>();
            foreach (var linkId in linkIds)
            {
                targetEntity.Links.Add(await GetStrategyLinkEntityAsync(e => e.Id == linkId));
            }

            var dataListIds = await CurrentContext.Set<StrategyChartSourceEntity>().IgnoreQueryFilters().AsNoTracking()
                .Where(e => e.Owner == targetEntity.Id && e.ChartId == 0).Select(e => e.Id).ToListAsync();
            targetEntity.DataLists = new List<StrategyChartSourceEntity>();
            foreach (var dataListId in dataListIds)
            {
                targetEntity.DataLists.Add(await GetStrategyDataListEntityAsync(e => e.Id == dataListId));
            }

            return targetEntity;
        }

        /// <summary>
        /// Expects every navigation collection, and each data list's Action, to be loaded and
        /// non-null, as GetStrategyEntityAsync provides. Children are marked for removal before
        /// their parents, and the root goes last. No I/O is awaited here.
        /// </summary>
        public async Task DeleteEntityAsync(StrategyEntity entity)
        {
            if (entity.Charts.Any())
            {
                foreach (var chart in entity.Charts)
                {
                    if (chart.DataSources.Any())
                    {
                        foreach (var datasource in chart.DataSources)
                        {
                            RemoveRange(datasource.Columns);
                            RemoveRange(datasource.Sources);
                            RemoveRange(datasource.Relations);
                            RemoveRange(datasource.SortOrders);
                        }
                        RemoveRange(chart.DataSources);
                    }
                }
                RemoveRange(entity.Charts);
            }

            if (entity.DataSpecs.Any())
            {
                RemoveRange(entity.DataSpecs);
            }

            if (entity.Links.Any())
            {
                foreach (var link in entity.Links)
                {
                    if (link.Targets.Any())
                    {
                        foreach (var linktarget in link.Targets)
                        {
                            if (linktarget.Nodes.Any())
                            {
                                RemoveRange(linktarget.Nodes);
                            }
                        }
                        RemoveRange(link.Targets);
                    }
                }
                RemoveRange(entity.Links);
            }
            if (entity.DataLists.Any())
            {
                foreach (var datasource in entity.DataLists)
                {
                    RemoveRange(datasource.Columns);
                    RemoveRange(datasource.Sources);
                    RemoveRange(datasource.Relations);
                    // Only action nodes with a positive Id are removed. The Action itself is
                    // removed either way.
                    if (datasource.Action.Nodes.Any(e=>e.Id>0)){
                        RemoveRange(datasource.Action.Nodes.Where(e=>e.Id>0));
                    }
                    Remove(datasource.Action);
                }
                RemoveRange(entity.DataLists);
            }
            RemoveRange(entity);
            _logger.LogInformation($"remove 1 entity {typeof(StrategyEntity)} ,identity =  {entity.Id}");
            await Task.CompletedTask;
        }
        /// <summary>
        /// Renumbers the other strategies with the same Owner as 0, 1, 2, … in their current Seq
        /// order and leaves a gap at entity.Seq. For example, siblings at 0, 1, 2 with entity.Seq =
        /// 1 become 0, 2, 3. The sibling query uses Owner as passed; Owner is clamped to at least 1
        /// only afterwards.
        /// </summary>
        public async Task UpdateStrategyHierarchy(StrategyEntity entity)
        {
            var sorted = await CurrentContext.Set<StrategyEntity>()
            .Where(d => d.Owner == entity.Owner && d.Id != entity.Id)
            .OrderBy(d => d.Seq)
            .ToListAsync();
            int updatedSeq = 0;
            // A negative Seq is treated as 0, so the entity lands first.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var f in sorted)
            {
                if (updatedSeq == entity.Seq)
                {
                    updatedSeq++;
                }
                f.Seq = updatedSeq++;
                // Only Seq is flagged, so only that column is written for each sibling.
                CurrentContext.Entry(f).Property(e => e.Seq).IsModified = true;
            }
            // Pulls the entity back to one past the last sibling. For example, with 3 siblings and
            // Seq = 10, Seq becomes 3, so no hole is left at the end.
            entity.Seq = Math.Min(updatedSeq, entity.Seq);
            entity.Owner = Math.Max(1, entity.Owner);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
            CurrentContext.Entry(entity).Property(e => e.Owner).IsModified = true;
        }

        public async Task UpdateStrategyName(StrategyEntity entity)
        {
            Update(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Checks charts, then links, then data lists, and stops at the first failure. The returned
        /// message is prefixed with the chart, link or data list name. Returns null when every part
        /// parses.
        /// </summary>
        public async Task<string> ParseEntityAsync(StrategyEntity entity, UserContext profile)
        {
            foreach (StrategyChartEntity chart in entity.Charts)
            {
                foreach (StrategyChartSourceEntity source in chart.DataSources)
                {
                    var checkresult = await ParseStrategyChartSourceEntityAsync(source, profile);
                    if (!string.IsNullOrEmpty(checkresult))
                    {
                        return $"图表-[{chart.Name}]中-" + checkresult;
                    }
                }
            }

            foreach (StrategyLinkEntity link in entity.Links)
            {
                foreach (StrategyLinkTargetEntity linktarget in link.Targets)
                {
                    var checkresult = await ParseStrategyLinkTargetEntity(linktarget, profile);
                    if (!string.IsNullOrEmpty(checkresult))
                    {
                        return $"联动-[{link.Name}]中-" + checkresult;
                    }
                }
            }

            foreach (StrategyChartSourceEntity datasource in entity.DataLists)
            {
                var checkresult = await ParseStrategyDataListEntityAsync(datasource, profile);
                if (!string.IsNullOrEmpty(checkresult))
                {
                    return $"数据列表-[{datasource.Action.Name}]中-" + checkresult;
                }
            }

            return null;
        }

        /// <summary>
        /// Test-runs the chart sources and the data lists only; links are not executed. Each part's
        /// data is discarded, so the returned DataTable is always empty, and a null message means
        /// success. The parse step must have run first.
        /// </summary>
        public async Task<Tuple<string, DataTable>> CheckStrategyEntityAstCommandAsync(StrategyEntity entity, UserContext profile)
        {
            foreach (StrategyChartEntity chart in entity.Charts)
            {
                foreach (StrategyChartSourceEntity source in chart.DataSources)
                {
                    var (error, _) = await CheckStrategyChartSourceEntityAstCommandAsync(source, profile);
                    if (!string.IsNullOrEmpty(error))
                    {
                        return Tuple.Create($"图表-[{chart.Name}]中-{error}", new DataTable());
                    }
                }
            }

            foreach (StrategyChartSourceEntity datasource in entity.DataLists)
            {
                var (error, _) = await CheckStrategyDataListEntityAstCommandAsync(datasource, profile);
                if (!string.IsNullOrEmpty(error))
                {
                    return Tuple.Create($"数据列表-[{datasource.Action.Name}]中-{error}", new DataTable());
                }
            }

            return Tuple.Create<string, DataTable>(null, new DataTable());
        }

        /// <summary>
        /// Returns the permission rows on this resource whose role is among roles with System.Id
        /// &gt; 0. Rows without a Role, such as user rows, are dropped. Every role whose
        /// System.System is -1 is then appended as a group. Groups that Create returns as null are
        /// filtered out.
        /// </summary>
        public async Task<IList<StrategyPermissionGroup>> GetStrategyPermission(int id)
        {
            // The strategy's permission links, with the role and department of each linked
            // permission; one group per role, listing its departments (the shape
            // UpdateStrategyPermission takes back).
            var links = await (from c in CurrentContext.Set<StrategyPermissionEntity>().AsNoTracking()
                               join p in CurrentContext.Set<PermissionEntity>() on c.PermissionId equals p.Id
                               join r in CurrentContext.Set<RoleEntity>() on p.RoleId equals (int?)r.Id
                               join d in CurrentContext.Set<DepartmentEntity>() on p.DeptId equals (int?)d.Id into depts
                               from d in depts.DefaultIfEmpty()
                               where c.StrategyId == id
                               orderby r.Id, p.DeptId
                               select new { c.Id, RoleId = r.Id, RoleName = r.Name, DeptId = p.DeptId.Value, DeptName = d.Name, c.FrontDisplay })
                .ToListAsync();
            return links.GroupBy(e => e.RoleId)
                .Select(g => new StrategyPermissionGroup
                {
                    Id = g.First().Id,
                    StrategyId = id,
                    RoleId = g.Key,
                    RoleName = g.First().RoleName,
                    DeptId = g.Select(e => e.DeptId).ToList(),
                    DeptNames = string.Join(",", g.Select(e => e.DeptName)),
                    FrontDisplay = g.Any(e => e.FrontDisplay)
                })
                .ToList();
        }
#if REPEATED_PIECE // repeat of StrategyRepository.PermissionUpdate.cs, which fits StrategyPermissionGroup
        /// <summary>
        /// A group with SystemId &gt; 0 becomes a single role item; any other group contributes its
        /// Users. Rows not matched by any item are removed, unmatched items are added, and matched
        /// rows get their mask updated.
        /// </summary>
        public async Task UpdateStrategyPermission(int id, IList<StrategyPermissionGroup> list)
        {
            var existed = await CurrentContext.Set<PermissionsItemEntity>()
            .Where(e => e.ResourceId == id)
            .ToListAsync();
            // This is a deferred sequence that is enumerated again by the check, by the removal
            // query and by the loop below. StrategyPermissionItem.Create therefore runs on each
            // pass, and matching relies only on CheckIdentityExpression.
            var entities = list.SelectMany(r =>
            {
                if (r.SystemId > 0)
                {
                    return new StrategyPermissionItem[] { StrategyPermissionItem.Create(r.SystemId, r) };
                }
                else
                {
                    return r.Users;
                }
            });
            CheckAnyPermissionValueIsInvalid(entities);
            // Evaluated lazily during the loop below. It reads from the local existed list, which
            // Remove does not alter.
            var removed = from e in existed
                          where !entities.Any(f => f.CheckIdentityExpression().Compile().Invoke(e))
                          select e;
            foreach (PermissionsItemEntity p in removed)
            {
                Remove(p);
            }
            foreach (StrategyPermissionItem sp_item in entities)
            {
                var rd_item = existed.FirstOrDefault(sp_item.CheckIdentityExpression().Compile());
                if (rd_item == null)
                {
                    PermissionsItemEntity p_item = new PermissionsItemEntity
                    {
                        ResourceId = id,
                        RoleId = sp_item.RoleId,
                        SystemId = sp_item.SystemId,
                        UserId = sp_item.UserId,
                        Mask = sp_item.Mask,
                        Type = sp_item.IsRole ? PermissionType.Role : PermissionType.User
                    };
                    Add(p_item);
                }
                else
                {
                    // A zero Mask never overwrites a stored mask, and an equal one causes no
                    // update.
                    if (sp_item.Mask != 0 && sp_item.Mask != rd_item.Mask)
                    {
                        rd_item.Mask = sp_item.Mask;
                        Update(rd_item);
                    }
                }
            }
            await Task.CompletedTask;
        }
#endif
        /// <summary>
        /// Loads only the sheets named in entity.Sources, with display fields, and attaches the
        /// resulting expression context to the entity. Each expression is then parsed and its
        /// identifiers are resolved against that context. Returns the first localized error, or
        /// null once the Where, Having, column, relation, From and Query ASTs are stored. On an
        /// error, the ASTs stored before it are kept.
        /// </summary>
        public async Task<string> ParseStrategyDataListEntityAsync(StrategyChartSourceEntity entity, UserContext profile)
        {
            var stopwatch = Stopwatch.StartNew();
            var timestart = stopwatch.ElapsedMilliseconds;
            var limit = entity.Sources.Select(e => e.TableId).ToList();

            var datasheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id),

            e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            },

            e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            });

            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(datasheets);
            entity.WithAttribute(context);
            var timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{datasheets.Count}],timecost=[{timecost}ms]");

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                string filter = string.Empty;
                string filterhaving = string.Empty;
                // The trimmed filter is written back to the entity.
                entity.Filter = entity.Filter.Trim(' ', '\t', '\r', '\n');
                // The split happens at the first "having", matched case-insensitively anywhere in
                // the text. For example, "a > 1 having sum(b) > 2" yields the WHERE part "a > 1"
                // and the HAVING part " sum(b) > 2". A filter that starts with "having" has an
                // empty WHERE part, which is skipped.
                int indexHaving = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (indexHaving != -1)
                {
                    filter = indexHaving > -1 ? entity.Filter.Substring(0, indexHaving).TrimEnd(' ', '\t', '\r', '\n') : entity.Filter;
                    // The 6 skips the length of the keyword "having".
                    filterhaving = indexHaving >= 0 ? entity.Filter.Substring(indexHaving + 6) : string.Empty;
                }
                else
                {
                    filter = entity.Filter;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    SqlFragment astnode = _sqlAbstractSyntaxTree.Parser.Parse(filter, 2, _logger);
                    if (astnode is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }
                    var idnfs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astnode));
                    string unknownIden = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(idnfs);
                    if (unknownIden != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", unknownIden);
                    }
                    entity.AstPackage().Where = astnode;
                }

                if (!string.IsNullOrWhiteSpace(filterhaving))
                {
                    SqlFragment astnode = _sqlAbstractSyntaxTree.Parser.Parse(filterhaving, 2, _logger);
                    if (astnode is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }
                    var idnfs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astnode));
                    string unknownIden = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(idnfs);
                    if (unknownIden != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", unknownIden);
                    }
                    entity.AstPackage().Having = astnode;
                }
            }

            // The i + 1 in the messages gives a 1-based position.
            for (int i = 0; i < entity.Columns.Count; i++)
            {
                var column = entity.Columns[i];
                if (!string.IsNullOrEmpty(column.Expression))
                {
                    // Output columns are parsed as single select-list elements, not as boolean
                    // conditions.
                    SqlFragment astNode = _sqlAbstractSyntaxTree.Parser.Parse(column.Expression, parser => parser.select_list_elem(), _logger);
                    if (astNode is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }
                    var idnfs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astNode));
                    string unknownIden = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(idnfs);
                    if (unknownIden != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier,$"第{i + 1}个输出表达式",unknownIden);
                    }
                    column.AstPackage().Expression = astNode;
                }
            }

            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                if (!string.IsNullOrEmpty(relation.Condition))
                {
                    SqlFragment astnode = _sqlAbstractSyntaxTree.Parser.Parse(relation.Condition, 2, _logger);
                    if (astnode is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个表联合条件");
                    }
                    var idnfs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(astnode));
                    string unknownIden = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(idnfs);
                    if (unknownIden != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier,$"第{i + 1}个表联合条件", unknownIden);
                    }
                    relation.AstPackage().Condition = astnode;
                }
            }
            timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{timecost}ms]");
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), datasheets.Where(e => limit.Contains(e.Id)).ToList(), entity.Id);
            var select = _sqlAbstractSyntaxTree.BuildQueryExpressionForDataList(entity);
            // A GROUP BY is generated only when the built query has none; an explicit one is kept.
            if (select.QueryExpression is QuerySpecification query && query.GroupByClause is null)
            {
                query.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(query);
            }
            entity.AstPackage().Query = select;

            timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse entity finished, timecost=[{timecost}ms]");
            return null;
        }

        /// <summary>
        /// Needs the state left by ParseStrategyDataListEntityAsync: a SelectStatement holding a
        /// QuerySpecification, plus an ExpressionContext attribute. Otherwise the Check calls
        /// throw. The query runs for at most one row, and failures are returned as the message,
        /// with an empty string meaning success.
        /// </summary>
        public async Task<Tuple<string, DataTable>> CheckStrategyDataListEntityAstCommandAsync(StrategyChartSourceEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            var oldTop = query.TopRowFilter;
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;

            // T-SQL does not allow TOP together with OFFSET/FETCH, so TOP is dropped while this
            // runs.
            query.TopRowFilter = null;
            query.OffsetClause = new OffsetClause
            {
                OffsetExpression = new IntegerLiteral { Value = "0" },
                FetchExpression = new IntegerLiteral { Value = "1" }
            };
            // OFFSET/FETCH requires an ORDER BY. The literal 1 orders by the first output column.
            query.OrderByClause = new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder>
                {
                    new ExpressionWithSortOrder {
                        Expression = new IntegerLiteral{ Value = "1" } }
                }
            };

            var limit = entity.Sources.Select(e => e.TableId).ToList();

            var datasheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id),

            e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            },

            e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId
            });

            // The stored context gets freshly loaded sheets and new options before the query is
            // translated.
            expContext.WithModel(datasheets).WithOption(new ExpressionContextOption(false, false, true));

            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            var dataTable = new DataTable();
            var error = string.Empty;
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Every command parameter maps to the same ParameterValueProvider.
                var parameterObject = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using RelationalDataReader relationalReader = await command.ExecuteReaderAsync(parameterObject);
                dataTable.Load(relationalReader.DbDataReader);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute stragte datalist command");
                error = ex.Message;
            }
            finally
            {
                // The original TOP, OFFSET and ORDER BY are put back whether or not the command
                // ran, so the stored query is unchanged for later use.
                query.TopRowFilter = oldTop;
                query.OffsetClause = oldPagination;
                query.OrderByClause = oldOrderBy;
            }
            return Tuple.Create(error, dataTable);
        }
    }
}
