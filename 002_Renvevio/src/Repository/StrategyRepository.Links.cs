/*
 * Turns strategy link targets into SQL query trees and runs them to produce tables. A link is
 * loaded together with its targets and their nodes. ParseStrategyLinkTargetEntity compiles one
 * target into a FROM, WHERE, select list and GROUP BY stored on its AstPackage.
 * GetStrategyLinkOutPutAsync decompresses each target and passes it to an output method.
 * BuildFilterExpression appends runtime filter values to an existing query's WHERE clause as bound
 * string parameters, using the parameter name generator and command builder held by the
 * ExpressionContext.
 */
using Antlr4.Runtime;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// Builds a TableConverter from the projected expressions and the int-keyed field map; it
        /// adds no logic of its own.
        /// </summary>
        private static ITableConverter CreateDataConverter(
            IReadOnlyList<SqlExpression> projects,
            IReadOnlyDictionary<int, DataFieldEntity> mapping)
        {
            return new TableConverter(projects, mapping);
        }

        /// <summary>
        /// 构建SQL语法树，合并筛选条件
        /// </summary>
        /// <param name="expContext"></param>
        /// <param name="query"></param>
        /// <param name="filterColumns"></param>
        /// <param name="filters"></param>
        private void BuildFilterExpression(
            ExpressionContext expContext,
            QuerySpecification query,
            List<StrategyChartSourceFieldEntity> filterColumns,
            string[] filters)
        {
            // With no filter columns nothing can match, so the WHERE clause stays untouched even
            // when filter values are present.
            if (!filterColumns.Any()) return;

            // Each tuple holds the field id (JSON "id"), the condition type ("t") and the raw
            // value ("v"); type 4 gets special wrapping below.
            var columnFilterConditions = new List<Tuple<int, int, string>>();
            foreach (var filter in filters)
            {
                // A string that is not a JSON array adds nothing. If reading an item throws, items
                // of that array read before it are kept, the rest of that array is dropped, and
                // the loop moves on to the next string.
                try
                {
                    if (JsonConvert.DeserializeObject(filter) is JArray values)
                    {
                        foreach (var item in values)
                        {
                            var id = item.SelectToken("id").Value<int>();
                            var type = item.SelectToken("t").Value<int>();
                            var val = item.SelectToken("v").Value<string>();

                            columnFilterConditions.Add(Tuple.Create(id, type, val));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
           
            // Seed node whose left side is the query's existing search condition (null when there
            // is none) and whose right side grows as filter conditions are appended, joined by a
            // node with TokenId 7.
            var whereClause = new BooleanBinaryExpression()
            {
                TokenId = 7,
                FirstExpression = query.WhereClause?.SearchCondition,
                SecondExpression = null,
            };
            // The existing condition is wrapped in parentheses so the appended conditions cannot
            // regroup its operators; a condition that is already parenthesized is reused as is.
            if (whereClause.FirstExpression != null && !(whereClause.FirstExpression is BooleanParenthesisExpression)) 
            {
                var _parenthesisExpression = new BooleanParenthesisExpression()
                {
                    Expression = whereClause.FirstExpression,
                };
                whereClause.FirstExpression = _parenthesisExpression;
                
            }
            // current always points at the deepest binary node, whose right side holds the most
            // recently appended condition. Example: the seed (W, null) becomes (W, A) after A,
            // then (W, (A, B)) after B with current moved to (A, B), then (W, (A, (B, C))) after
            // C.
            var current = whereClause;
            for (var i = 0; i < filterColumns.Count; i++)
            {
                var col = filterColumns.ElementAt(i);
                // Columns whose packaged expression is not a scalar select element are skipped,
                // and conditions whose id matches no column are never used.
                if (col.AstPackage().Expression is SelectScalarExpression colExpression)
                {
                    // All conditions for this column are gathered here, across every filter
                    // string. One condition yields a comparison; two or more yield an IN list.
                    var colFilterConditions = columnFilterConditions.Where(e => e.Item1 == col.Id).ToList();
                    if (colFilterConditions.Any())
                    {
                        if (colFilterConditions.Count == 1)
                        {
                            var condition = colFilterConditions.First();
                            var comparisonExpression = new BooleanComparisonExpression()
                            {
                                FirstExpression = colExpression.Expression
                            };
                            // For type 4 the column side is wrapped in function 6002 with the two
                            // string literals ahead of it. The parameter side below gets the same
                            // wrapping, so both sides are compared in the same form.
                            if (condition.Item2 == 4)
                            {
                                comparisonExpression.FirstExpression = new FunctionCall()
                                {
                                    FunctionId = 6002,
                                    Parameters = new List<ScalarExpression>
                                    {
                                        new StringLiteral() { Value = "dd" },
                                        new StringLiteral() { Value = "'1900-01-01'" },
                                        colExpression.Expression
                                    }
                                };
                            }
                            // Each value gets a freshly generated name from the shared generator,
                            // so parameter names stay unique across the whole command.
                            var paramName = expContext.ParameterNameGenerator.GenerateNext();
                            var predicateParam = new VariableReference()
                            {
                                Name = expContext.RuntimeSqlGenerationHelper.GenerateParameterName(paramName)
                            };
                            if (condition.Item2 == 4)
                            {
                                comparisonExpression.SecondExpression = new FunctionCall()
                                {
                                    FunctionId = 6002,
                                    Parameters = new List<ScalarExpression>
                                    {
                                        new StringLiteral() { Value = "dd" },
                                        new StringLiteral() { Value = "'1900-01-01'" },
                                        predicateParam
                                    }
                                };
                            }
                            else
                            {
                                comparisonExpression.SecondExpression = predicateParam;
                            }
                            // The value is bound as a string whatever the condition type. The
                            // registered name must match the VariableReference placed in the tree.
                            expContext.RelationalCommandBuilder.AddRawParameter(predicateParam.Name, DbType.String, condition.Item3);
                            // Follows the chaining example above: the previous right side moves
                            // into a new node next to this condition, and current descends to that
                            // node.
                            if (current.SecondExpression != null)
                            {
                                var nextExpression = new BooleanBinaryExpression()
                                {
                                    TokenId = 7,
                                    FirstExpression = current.SecondExpression,
                                    SecondExpression = comparisonExpression,
                                };
                                current.SecondExpression = nextExpression;
                                current = nextExpression;
                            }
                            else
                            { 
                                current.SecondExpression = comparisonExpression;
                            }
                        }
                        else
                        {
                            // With two or more values for one column, an IN predicate is built
                            // instead of a chain of comparisons; InTokenId 83 is passed to the
                            // tree as given.
                            var inPredicate = new InPredicate() 
                            { 
                                InTokenId = 83 
                            };
                            var condition = colFilterConditions.First();
                            // Only the first condition's type decides whether the column side is
                            // wrapped; each value below is wrapped according to its own type.
                            if (condition.Item2 == 4)
                            {
                                inPredicate.Expression = new FunctionCall()
                                {
                                    FunctionId = 6002,
                                    Parameters = new List<ScalarExpression>
                                    {
                                        new StringLiteral() { Value = "dd" },
                                        new StringLiteral() { Value = "'1900-01-01'" },
                                        colExpression.Expression
                                    }
                                };
                            }
                            // Values keep the order of the conditions, each bound to its own
                            // parameter. Example: two conditions with values 5 and 7 give column
                            // IN (p1, p2), with both values added as string parameters.
                            foreach (var condition1 in colFilterConditions)
                            {
                                var paramName = expContext.ParameterNameGenerator.GenerateNext();
                                var predicateParam = new VariableReference()
                                {
                                    Name = expContext.RuntimeSqlGenerationHelper.GenerateParameterName(paramName)
                                };
                                if (condition1.Item2 == 4)
                                {
                                    var expression = new FunctionCall()
                                    {
                                        FunctionId = 6002,
                                        Parameters = new List<ScalarExpression>
                                        {
                                            new StringLiteral() { Value = "dd" },
                                            new StringLiteral() { Value = "'1900-01-01'" },
                                            predicateParam
                                        }
                                    };
                                    inPredicate.Values.Add(expression);
                                }
                                else
                                {
                                    inPredicate.Values.Add(predicateParam);
                                }
                                expContext.RelationalCommandBuilder.AddRawParameter(predicateParam.Name, DbType.String, condition1.Item3);
                            }

                            // Still unset when the first condition was not type 4, so the plain
                            // column expression is used.
                            if (inPredicate.Expression == null)
                            {
                                inPredicate.Expression = colExpression.Expression;
                            }
                            // The IN predicate is appended to the chain the same way as a single
                            // comparison.
                            if (current.SecondExpression != null)
                            {
                                var nextExpression = new BooleanBinaryExpression()
                                {
                                    TokenId = 7,
                                    FirstExpression = current.SecondExpression,
                                    SecondExpression = inPredicate,
                                };
                                current.SecondExpression = nextExpression;
                                current = nextExpression;
                            }
                            else
                            {
                                current.SecondExpression = inPredicate;
                            }
                        }
                    }
                }
            }
            // With no original condition the seed node would be an AND with a null left side, so
            // only its right side is used. If no filter was added, the query's WHERE clause is
            // left unchanged.
            var searchCondition = whereClause.SecondExpression == null ? null
                : whereClause.FirstExpression != null ? whereClause : whereClause.SecondExpression;
            if (searchCondition != null)
            {
                query.WhereClause = new WhereClause()
                {
                    SearchCondition = searchCondition
                };
            }
        }

        /// <summary>
        /// 获取策略信息
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<StrategyLinkEntity> GetStrategyLinkEntityAsync(
            Expression<Func<StrategyLinkEntity, bool>> predicate)
        {
            // Loads the first link matching the predicate without change tracking, so edits to the
            // returned graph are not saved through this context; no match returns null without
            // further queries.
            var entity = await CurrentContext.Set<StrategyLinkEntity>().AsNoTracking()
                    .Where(predicate)
                    .FirstOrDefaultAsync();
            if (entity != null)
            {
                // Targets and nodes are read in two further queries and grouped in memory. Every
                // target gets a Nodes list, which is empty when it owns no nodes.
                var targets = await CurrentContext.Set<StrategyLinkTargetEntity>().AsNoTracking()
                        .Where(e => e.Owner == entity.Id)
                        .ToListAsync();
                // A deferred Select over the already loaded list; the nodes query below turns it
                // into an IN filter when it runs.
                var targetIds = targets.Select(e => e.Id);
                var nodes = await CurrentContext.Set<StrategyLinkTargetNodeEntity>().AsNoTracking()
                        .Where(e => targetIds.Contains(e.Owner))
                        .ToListAsync();
                foreach (var target in targets)
                {
                    target.Nodes = nodes.Where(e => e.Owner == target.Id).ToList();
                }
                entity.Targets = targets;
            }
            return entity;
        }

        /// <summary>
        /// 解析策略邻接信息
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public async Task<string> ParseStrategyLinkTargetEntity(
            StrategyLinkTargetEntity target, UserContext profile)
        {
            // Collects the ids of the data sheets the target may read from, with the target type
            // deciding their source. Any other type leaves the list empty, so the sheet lookup
            // below matches nothing.
            var limit = new List<int>();
            switch (target.TargetType)
            {
                // Type 1: every sheet owned by the destination id.
                case 1:
                    {
                        var owner = await CurrentContext.Set<DataSheetEntity>().AsNoTracking()
                          .Where(e => e.Owner == target.DestId)
                          .Select(e => e.Id)
                          .ToListAsync();
                        limit.AddRange(owner);
                    }
                    break;
                // Type 0: the tables of the destination chart's first data source. A missing chart
                // returns the localized not-exist message, and a chart with no data source returns
                // null before any query is built.
                case 0:
                    {
                        var entity = await GetStrategyChartEntityAsync(e => e.Id == target.DestId);
                        if (entity == null)
                        {
                            return _localizer.GetString(LoggingEvents.NotExist, CoreString.Strategy);
                        }
                        var downcast = entity.DataSources.FirstOrDefault();
                        if (downcast == null) 
                        {
                            return null;
                        }
                        limit.AddRange(downcast.Sources.Select(e => e.TableId).ToList());
                    }
                    break;
                // Type 2: the tables listed as sources of the destination data list.
                case 2:
                    {
                        var entity = await GetStrategyDataListEntityAsync(e => e.Id == target.DestId);
                        limit.AddRange(entity.Sources.Select(e => e.TableId).ToList());
                    }
                    break;
            }

            // Projections that load only the listed sheet and field columns for building the
            // model.
            Expression<Func<DataSheetEntity, DataSheetEntity>> downcastedSheet = e => new DataSheetEntity
            { 
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name,
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> downcastedField = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name,
                NormalizedId = e.NormalizedId,
            };

            // Loads the limited sheets with their fields through the two projections. These sheets
            // form the model that identifiers are resolved against.
            var sheets = await GetTemplateSheetAndFields(
                e => limit.Contains(e.Id), downcastedSheet, downcastedField, true);

            // The same context is handed to the target and reused to resolve the filter and every
            // node expression.
            var expContext = _sqlAbstractSyntaxTree
                   .CreateContext().WithModel(sheets);
            target.WithAttribute(expContext);

            string failedEvent;
            // An optional filter is parsed with option 2 and then resolved. A parse failure
            // returns a localized message before any node is processed.
            if (!string.IsNullOrWhiteSpace(target.Filter))
            {
                var whereExpression = _sqlAbstractSyntaxTree.Parser.Parse(
                target.Filter, 2, _logger);
                if (whereExpression == null)
                {
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                }

                _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(whereExpression));
                target.AstPackage().Where = whereExpression;
            }

            // Each node's output text is parsed as a single select list element, and errors name
            // the node by its 1-based position, so the first node is reported as 1. Nodes with no
            // text are skipped and keep their previous expression.
            for (var i = 0; i < target.Nodes.Count; i++)
            {
                var node = target.Nodes[i];
                if (!String.IsNullOrEmpty(node.FromField))
                {
                    var outputExpression = _sqlAbstractSyntaxTree.Parser.Parse(
                        node.FromField, p => p.select_list_elem(), _logger);
                    if (outputExpression == null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, $"第{i + 1}个输出表达式");
                    }

                    // ReportUnknownIdentifier turns the resolver result into a non-null name when
                    // something could not be resolved, and that name goes into the returned
                    // message.
                    failedEvent = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(
                        _sqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(outputExpression)));
                    if (failedEvent != null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, $"第{i + 1}个输出表达式", failedEvent);
                    }
                    node.AstPackage().Expression = outputExpression;
                }
            }

            // No join relations are supplied, so the FROM expression is built from the sources
            // alone.
            var relations = new List<TableRelationEntity>();
            var sources = new List<TableSourceEntity>();
            // Each sheet becomes a source owned by this target, with its position in the list as
            // its Id.
            for (var i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                sources.Add(new TableSourceEntity()
                {
                    Id = i,
                    Owner = target.Id,
                    TableId = sheet.Id,
                    TableName = sheet.TableName,
                    NativeName = sheet.Name,
                });
            }
            target.AstPackage().From = _sqlAbstractSyntaxTree.BuildFromExpression(
                   relations, sources, sheets, target.Id);

            // When the built query is a QuerySpecification without GROUP BY, a GROUP BY is
            // generated from it. A query that already has one, or is another kind, is stored
            // unchanged.
            var query = _sqlAbstractSyntaxTree.BuildQueryExpression(target);
            if (query.QueryExpression is QuerySpecification specification && specification.GroupByClause == null)
            {
                specification.GroupByClause = _sqlAbstractSyntaxTree.GenerateGroupby(specification);
            }
            target.AstPackage().Query = query;
            // Success returns null. Every non-null return is a localized error message.
            return null;
        }

        /// <summary>
        ///  获取报告数据输出响应数据
        /// </summary>
        /// <param name="entity">访问模型实体</param>
        /// <param name="request">分页请求参数</param>
        /// <param name="profile">用户信息</param>
        /// <returns>表格纯内容</returns>
        public async Task<List<(DataTable, int)>> GetStrategyLinkOutPutAsync(
            StrategyLinkEntity entity,
            StrategyPagingRequest request,
            UserContext profile)
        {
            // Holds one entry per executed target, pairing its table with the int returned by the
            // output call.
            var dataSet = new List<(DataTable Content, int)>();
            //特殊情况处理
            if (entity.TargetId == -1)
            {
                // A TargetId of -1 runs only the first target, through the template output path;
                // with no targets the result is an empty list.
                var target = entity.Targets.FirstOrDefault();
                if (target != null)
                {
                    // Each target is decompressed with argument 1 before it is run.
                    await DecompressEntityAsync(target, 1);
                    var tuple = await GetStrategyLinkTargetForTemplateOutput(target, request, profile);
                    // The table is named after the destination id so callers can tell which target
                    // produced it.
                    tuple.data.TableName = target.DestId.ToString();
                    dataSet.Add(tuple);
                }
            }
            //常规情况处理
            else
            {
                // Otherwise every target runs through the strategy output path, in list order and
                // one after another.
                foreach (var target in entity.Targets)
                {
                    await DecompressEntityAsync(target, 1);
                    var tuple = await GetStrategyLinkTargetForStrategyOutput(target, request, profile);
                    tuple.data.TableName = target.DestId.ToString();
                    dataSet.Add(tuple);
                }
            }
            return dataSet;
        }
    }
}
