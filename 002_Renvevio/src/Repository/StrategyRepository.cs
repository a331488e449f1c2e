/*
 * Stores and reorders strategy categories through Entity Framework Core, and turns a strategy
 * chart source's text expressions into a SQL syntax tree that can be test-run. The category
 * methods mark properties as modified on the current context, and saving is left to the caller.
 * ParseStrategyChartSourceEntityAsync loads the referenced data sheets and fields, parses and
 * resolves the filter, having, column and relation text, then builds FROM and SELECT into the
 * entity's AST package. CheckStrategyChartSourceEntityAstCommandAsync needs that stored query and
 * the attached context: it temporarily rewrites the query to fetch one row, translates and runs
 * it, then puts back the clauses it replaced.
 */
using Antlr4.Runtime.Tree;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// Syntax tree service supplying the parser, resolver, translator and builders used by both
        /// the parse path and the check path.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        /// <summary>
        /// Produces the error strings that the parse method returns to callers.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        private readonly ISqlExpressionBuilder _sqlExpressionBuilder;
        private readonly IInnerService<ISqlGeneratorFactory> _sqlGeneratorFactory;

        /// <summary>
        /// Returns only strategy-typed categories, ordered by parent and then sequence so that
        /// siblings sit together in display order; the projection copies five columns, and
        /// AsNoTracking keeps the results out of the change tracker.
        /// </summary>
        public async Task<IList<CategoryEntity>> GetStrategyCategoryListAsync()
        {
            var data = await CurrentContext.Set<CategoryEntity>().AsNoTracking()
                .Where(e => e.Type == (int)CategoryType.Strategy)
                .OrderBy(e => e.ParentId).ThenBy(e => e.Seq)
                .Select(e => new CategoryEntity
                {
                    Id = e.Id,
                    ParentId = e.ParentId,
                    Seq = e.Seq,
                    Name = e.Name,
                    FullPath = e.FullPath,
                })
                .ToListAsync();

            return data;
        }

        public async Task AddStrategyCategoryAsync(CategoryEntity entity)
        {
            await CreateAsync(entity);
        }

        /// <summary>
        /// Marks the whole entity as updated but excludes the identity and creation audit columns,
        /// so those keep their stored values whatever the incoming object carries.
        /// </summary>
        public void UpdateStrategyCategory(CategoryEntity entity)
        {
            var entry = Update(entity);
            entry.Property(e => e.Id).IsModified = false;
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// Places the entity at position Seq among its siblings (same parent, strategy type,
        /// excluding itself) and renumbers them densely. Example: siblings A, B, C with Seq=1
        /// become 0, 2, 3 and the entity keeps 1; with Seq=9 they become 0, 1, 2 and the entity is
        /// clamped to 3.
        /// </summary>
        public async Task UpdateCategoryHierarchyAsync(CategoryEntity entity)
        {
            var list = await CurrentContext.Set<CategoryEntity>().AsQueryable().Where(e => e.ParentId == entity.ParentId && e.Id != entity.Id && e.Type == (int)CategoryType.Strategy).OrderBy(e => e.Seq).ToListAsync();
            var index = 0;
            // A negative requested position is treated as the first slot.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var one in list)
            {
                // Skips the slot reserved for the entity, so the sibling at that position and
                // every later one shift down by one.
                if (index == entity.Seq)
                {
                    index++;
                }

                one.Seq = index++;
                CurrentContext.Entry(one).Property(e => e.Seq).IsModified = true;
            }

            // If the requested position lay past the last sibling, index never reached it, so it
            // is clamped to one past the end and leaves no gap.
            entity.Seq = Math.Min(index, entity.Seq);

            // Any parent below -1 becomes -1; a negative parent means a root category, whose path
            // is only its own id.
            entity.ParentId = Math.Max(-1, entity.ParentId);
            if (entity.ParentId < 0)
            {
                entity.FullPath = $"/{entity.Id}";
            }

            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.Seq).IsModified = true;
            entry.Property(e => e.ParentId).IsModified = true;
            entry.Property(e => e.FullPath).IsModified = true;
        }

        /// <summary>
        /// Recomputes FullPath below a starting node: the entity itself when it is a root,
        /// otherwise its parent, so the entity's siblings are rewritten too. All strategy
        /// categories are loaded with just the three columns the walk needs.
        /// </summary>
        public async Task UpdateCategoryStructureAsync(CategoryEntity entity)
        {
            var source = entity.Id;
            var root = entity.ParentId < 0 ? entity.Id : entity.ParentId;

            var list = await EntityQuery<CategoryEntity>(true).Where(e => e.Type == (int)CategoryType.Strategy).Select(e=>new CategoryEntity
            {
                Id = e.Id,
                ParentId = e.ParentId,
                FullPath = e.FullPath,
            }).ToListAsync();

            // If the starting node is not in the list, parent is null and the walk returns without
            // changing anything.
            var parent = list.FirstOrDefault(e => e.Id == root);
            UpdateRecursive(source, parent, list);
        }


        /// <summary>
        /// Depth-first walk in which each child's path is its parent's path plus "/" and its id,
        /// e.g. parent "/3" with child 7 gives "/3/7". The source node keeps its own FullPath, but
        /// its descendants are still visited and built from it.
        /// </summary>
        private void UpdateRecursive(int source, CategoryEntity parent, IList<CategoryEntity> list)
        {
            if (parent == null || !list.Any())
            {
                return;
            }

            var children = list.Where(e => e.ParentId == parent.Id);
            foreach (var one in children)
            {
                if (one.Id != source)
                {
                    one.FullPath = $"{parent.FullPath}/{one.Id}";
                    CurrentContext.Entry(one).Property(e => e.FullPath).IsModified = true;
                }

                UpdateRecursive(source, one, list);
            }
        }

        /// <summary>
        /// Returns null on success, or a localized message naming the first expression that failed
        /// to parse or used unknown identifiers; parts parsed before that failure stay stored on
        /// the entity.
        /// </summary>
        public async Task<string> ParseStrategyChartSourceEntityAsync(StrategyChartSourceEntity entity, UserContext profile)
        {
            var stopwatch = Stopwatch.StartNew();
            var timestart = stopwatch.ElapsedMilliseconds;

            // Ids of the tables this source references; only those sheets and their fields are
            // loaded into the context.
            var limit = entity.Sources.Select(e => e.TableId).ToList();

            // Projections limit the load to the sheet and field columns the resolver needs.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetExpression = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldExpression = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId,
            };

            var template = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), sheetExpression, fieldExpression, true);
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(template);
            // Attaches the context to the entity so the check method can later read it back with
            // Attribute<ExpressionContext>.
            entity.WithAttribute(context);

            // Each log line reports the time elapsed since the stopwatch started, so the logged
            // timings are cumulative.
            var timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Prepare datasheets data of context finished, count=[{template.Count}],timecost=[{timecost}ms]");

            string errors;
            IList<SqlFragment> resolved;
            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                string where;
                var having = string.Empty;
                // Splits at the first "having" found case-insensitively; the text before it is
                // WHERE, and the text after the keyword's six letters is HAVING. For example, "a >
                // 1 HAVING count(*) > 2" gives "a > 1" and " count(*) > 2".
                entity.Filter = entity.Filter.Trim(' ', '\t', '\r', '\n');
                int index = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    where = index > -1 ? entity.Filter.Substring(0, index).TrimEnd(' ', '\t', '\r', '\n') : entity.Filter;
                    having = index >= 0 ? entity.Filter.Substring(index + 6) : string.Empty;
                }
                else
                {
                    where = entity.Filter;
                }

                if (!string.IsNullOrWhiteSpace(where))
                {
                    // Every expression follows the same steps: parse it with a grammar rule, where
                    // null means a syntax failure, then resolve its identifiers against the
                    // context, where a non-null report lists unknown names.
                    var filter = _sqlAbstractSyntaxTree.Parser.Parse(where, e => e.search_condition(), _logger);
                    if (filter == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }

                    resolved = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(filter));
                    errors = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(resolved);
                    if (errors != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", errors);
                    }

                    entity.AstPackage().Where = filter;
                }

                if (!string.IsNullOrWhiteSpace(having))
                {
                    var havCond = _sqlAbstractSyntaxTree.Parser.Parse(having, e => e.search_condition(), _logger);
                    if (havCond == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }

                    resolved = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(havCond));
                    errors = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(resolved);
                    if (errors != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", errors);
                    }

                    entity.AstPackage().Having = havCond;
                }
            }

            // Columns with empty expressions are skipped and get no AST; messages use 1-based
            // positions.
            for (var i = 0; i < entity.Columns.Count; i++)
            {
                var one = entity.Columns[i];
                if (!string.IsNullOrEmpty(one.Expression))
                {
                    // Output columns are parsed as select-list elements rather than search
                    // conditions.
                    var expression = _sqlAbstractSyntaxTree.Parser.Parse(one.Expression, p => p.select_list_elem(), _logger);
                    if (expression == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }

                    resolved = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(expression));
                    errors = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(resolved);
                    if (errors != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个输出表达式", errors);
                    }

                    one.AstPackage().Expression = expression;
                }
            }

            // Join conditions are parsed as search conditions, like the filter, and stored on each
            // relation.
            for (var i = 0; i < entity.Relations.Count; i++)
            {
                var one = entity.Relations[i];
                if (!string.IsNullOrEmpty(one.Condition))
                {
                    var condition = _sqlAbstractSyntaxTree.Parser.Parse(one.Condition, e => e.search_condition(), _logger);
                    if (condition == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个表联合条件");
                    }

                    resolved = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(condition));
                    errors = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(resolved);
                    if (errors != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个表联合条件", errors);
                    }

                    one.AstPackage().Condition = condition;
                }
            }

            timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse expressions finished, timecost=[{timecost}ms]");

            // FROM is built from copies of the relations and sources plus the loaded sheets,
            // filtered again to the referenced ids.
            entity.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(new List<TableRelationEntity>(entity.Relations), new List<TableSourceEntity>(entity.Sources), template.Where(e => limit.Contains(e.Id)).ToList(), entity.Id);

            // A plain query specification without GROUP BY gets one generated from the query; when
            // the cast yields null, this step is skipped.
            var select = _sqlAbstractSyntaxTree.BuildQueryExpression(entity);
            var query = select.QueryExpression as QuerySpecification;
            if (query != null && query.GroupByClause is null)
            {
                query.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(query);
            }

            entity.AstPackage().Query = select;

            timecost = stopwatch.ElapsedMilliseconds - timestart;
            _logger.LogInformation($"Parse entity finished, timecost=[{timecost}ms]");
            return null;
        }

        /// <summary>
        /// Needs the parse method to have run first, since it reads the stored SELECT and the
        /// attached context and checks each for null. Returns the error message, empty on success,
        /// with the fetched rows.
        /// </summary>
        public async Task<Tuple<string, DataTable>> CheckStrategyChartSourceEntityAstCommandAsync(StrategyChartSourceEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));
            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));
            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            // Saves the clauses it overwrites; the finally block restores them, so the stored
            // query keeps its shape even when execution throws.
            var topRowFilter = query.TopRowFilter;
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;
            query.TopRowFilter = null;
            // SQL Server requires ORDER BY before OFFSET/FETCH and does not allow TOP together
            // with them, so TOP is cleared and a constant ORDER BY 1 is supplied.
            query.OrderByClause = new OrderByClause
            {
                OrderByElements = new List<ExpressionWithSortOrder>
                {
                    new ExpressionWithSortOrder
                    {
                        Expression = new IntegerLiteral { Value = "1"},
                    },
                },
            };
            // OFFSET 0 FETCH 1 limits the test run to at most one row.
            query.OffsetClause = new OffsetClause { OffsetExpression = new IntegerLiteral { Value = "0" }, FetchExpression = new IntegerLiteral { Value = "1" }, };

            var limit = entity.Sources.Select(e => e.TableId).ToList();

            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetExpression = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldExpression = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId,
            };

            // The sheets are reloaded so the context gets a fresh model before translation.
            var template = await GetTemplateSheetAndFields(e => limit.Contains(e.Id), sheetExpression, fieldExpression, true);

            expContext.WithModel(template).WithOption(new ExpressionContextOption(false, false, true));
            // Translation fills the context's command builder, which is then built and executed
            // below.
            _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            // On failure the table stays empty and error holds the exception message.
            var dataTable = new DataTable();
            var error = string.Empty;
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                // Parameters are keyed by each command parameter's invariant name.
                var parameters = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                var reader = await command.ExecuteReaderAsync(parameters);
                dataTable.Load(reader.DbDataReader);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute strategy command");
                error = ex.Message;
            }
            finally
            {
                query.TopRowFilter = topRowFilter;
                query.OffsetClause = oldPagination;
                query.OrderByClause = oldOrderBy;
            }

            return Tuple.Create(error, dataTable);
        }
    }
}
