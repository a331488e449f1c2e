/*
 * Builds SQL SELECT syntax trees from several entity kinds by reading each entity's expression
 * package (FROM, WHERE, HAVING) into a QuerySpecification. One select element is added per column
 * or node that has a compiled expression, and each output column is named by a bracketed number.
 * An ORDER BY is built for entries whose sort order is -1 or 1. The data-spec overload also adds a
 * GROUP BY from fragments that _corrector extracts from the select list in aggregate mode, and the
 * link-target overload records its unbound column references as JSON in InputParam.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Expressions
{
    internal partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        #region ISqlAbstractSyntaxTree Members

        /// <summary>
        /// Builds the select list, ORDER BY and GROUP BY for a data-spec entity; the returned tree
        /// keeps following later Id changes on its columns through the handlers subscribed below.
        /// </summary>
        public SelectStatement BuildQueryExpression(DataSpecTreeEntity entity)
        {
            IExpressionPackage p = entity.AstPackage();

            // WHERE and HAVING wrappers are created only when the package has those conditions;
            // the explicit casts throw if the package holds other node types.
            QuerySpecification querySpecification = new()
            {
                UniqueRowFilter = entity.Distinct ? UniqueRowFilter.Distinct : UniqueRowFilter.All,
                FromClause = (FromClause)p.From,
                WhereClause = p.Where == null ? null : new WhereClause
                {
                    SearchCondition = (BooleanExpression)p.Where
                },
                HavingClause = p.Having == null ? null : new HavingClause
                {
                    SearchCondition = (BooleanExpression)p.Having
                }
            };

            List<ExpressionWithSortOrder> orderElements = new();

            // Output aliases must be unique, so a repeated Id is replaced by one more than the
            // largest Id used so far. For example, ids 3, 3, 4 become 3, 4, 5: the second 3 takes
            // 4, and the real 4 then collides and takes 5.
            HashSet<int> columnIds = new(entity.Columns.Count);
            // Columns without a compiled expression are skipped entirely: they are neither
            // selected nor sorted, and their Id does not reserve a number.
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                int id = item.Id;

                if (!columnIds.Add(item.Id))
                {
                    id = columnIds.Max() + 1;
                    columnIds.Add(id);
                }

                // This is the same object held in the column's package, so setting ColumnName here
                // changes that package's expression too; the cast throws if the expression is not
                // a SelectScalarExpression.
                SelectScalarExpression selectElement = (SelectScalarExpression)item.AstPackage().Expression;

                selectElement.ColumnName = new IdentifierOrValueExpression
                {
                    Identifier = new Identifier
                    {
                        Value = id.ToString(),
                        QuoteType = QuoteType.SquareBracket //when column name is a reserved keyword, enclose it in brackets.
                    }
                };

                querySpecification.SelectElements.Add(selectElement);

                // Keeps the alias in step with later Id changes on the column. The handler writes
                // item.Id rather than any substitute id chosen above. Each call of this method
                // subscribes one more handler.
                item.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs args) =>
                {
                    if (sender == item && args?.PropertyName == nameof(DataSpecTreeFieldEntity.Id))
                    {
                        selectElement.ColumnName.Identifier.Value = item.Id.ToString();
                    }
                };

                // Only -1 (descending) and 1 (ascending) add an ORDER BY entry; the entries keep
                // the order of the columns.
                if (item.SortOrder == -1 || item.SortOrder == 1)
                {
                    MultiPartIdentifier mpi = new();

                    // The ORDER BY reference shares the alias Identifier instance, so a rename by
                    // the handler above also changes the sort entry.
                    mpi.Identifiers.Add(selectElement.ColumnName.Identifier);

                    SortOrder so = item.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending;

                    // The sort key refers to the output alias by name, and its table and column
                    // ids are left at 0.
                    ExpressionWithSortOrder eso = new()
                    {
                        SortOrder = so,
                        Expression = new ColumnReferenceExpression
                        {
                            This = false,
                            TableId = 0,
                            ColumnId = 0,
                            MultiPartIdentifier = mpi
                        }
                    };

                    orderElements.Add(eso);
                }
            }

            if (orderElements.Any())
            {
                querySpecification.OrderByClause = new OrderByClause();
                querySpecification.OrderByClause.OrderByElements.AddRange(orderElements);
            }

            // The extraction sees only the select list, not WHERE, HAVING or ORDER BY; the copy
            // shares the same element list.
            QuerySpecification copy = new QuerySpecification { SelectElements = querySpecification.SelectElements };

            // A GROUP BY is added only when the extraction reports a positive count and returns a
            // non-empty list.
            if (_corrector.ExtractFragment(copy, VisitorMode.Aggregate, out var fragments) > 0 && fragments != null && fragments.Any())
            {
                GroupByClause groupByClause = new();

                foreach (SqlFragment fragment in DistinctColumnReferenceExpression(fragments))
                {
                    // Each fragment is cast to ColumnReferenceExpression; a fragment of any other
                    // type throws.
                    groupByClause.GroupingSpecifications.Add(new ExpressionGroupingSpecification
                    {
                        Expression = (ColumnReferenceExpression)fragment
                    });
                }

                querySpecification.GroupByClause = groupByClause;
            }

            return new SelectStatement
            {
                QueryExpression = querySpecification
            };
        }

        /// <summary>
        /// Chooses a plain or match query from the type of the sheet that the formula's TableId
        /// points to, and sets FillingFields to the comma-joined field ids the query fills.
        /// </summary>
        public SelectStatement BuildQueryExpression(QueryFormulaEntity entity)
        {
            ExpressionContext context = entity.Attribute<ExpressionContext>();

            // The expression context supplies the sheet model; without it no sheet can be found.
            Check.NotNull(context, nameof(context));

            var sheets = context.Model;

            // First throws when no sheet in the model has the formula's TableId.
            var sheet = sheets.First(e => e.Id == entity.TableId);

            SelectStatement query = null;

            switch ((DataSheetType)sheet.Type)
            {
                case DataSheetType.Datagram:
                    query = BuildPlainQueryCommand(entity, sheets);
                    // Every column with an expression is filled, e.g. fields 4 and 7 give "4,7".
                    entity.FillingFields = string.Join(',', entity.Columns.Where(e => e.AstPackage().Expression != null).Select(e => e.FieldId));
                    break;

                case DataSheetType.Statistics:
                case DataSheetType.Strategy:
                    // A match query is used when AutoMatch is set or any column with an expression
                    // has Operator 1; otherwise the plain query is used.
                    query = entity.AutoMatch ||
                            entity.Columns.Where(e => e.AstPackage().Expression != null).Any(e => e.Operator == 1) ?
                                BuildMatchQueryCommand(entity, sheets) : BuildPlainQueryCommand(entity, sheets);

                    // Without AutoMatch, Operator-1 columns are left out of FillingFields. For
                    // fields 4 (operator 1) and 7 (operator 0), the result is "7" without
                    // AutoMatch and "4,7" with it.
                    entity.FillingFields = string.Join(',', entity.AutoMatch ?
                        entity.Columns.Where(e => e.AstPackage().Expression != null).Select(e => e.FieldId) :
                        entity.Columns.Where(e => e.Operator != 1 && e.AstPackage().Expression != null).Select(e => e.FieldId));
                    break;

                default:
                    // Other sheet types build no query, so the method returns null.
                    entity.FillingFields = string.Empty;
                    break;
            }

            _logger.LogInformation($"QueryFormuala Id=[{entity.Id}], automatch=[{entity.AutoMatch}], matchfield=[{entity.MatchFields}], triggerfield=[{entity.TriggerFields}], fillingfield=[{entity.FillingFields}]");

            return query;
        }

        /// <summary>
        /// Builds the same select list and ORDER BY as the data-spec overload, adds an optional
        /// TOP, and builds no GROUP BY.
        /// </summary>
        public SelectStatement BuildQueryExpression(StrategyChartSourceEntity entity)
        {
            IExpressionPackage p = entity.AstPackage();

            QuerySpecification querySpecification = new()
            {
                UniqueRowFilter = entity.Distinct ? UniqueRowFilter.Distinct : UniqueRowFilter.All,
                FromClause = (FromClause)p.From,
                WhereClause = p.Where == null ? null : new WhereClause
                {
                    SearchCondition = (BooleanExpression)p.Where
                },
                HavingClause = p.Having == null ? null : new HavingClause
                {
                    SearchCondition = (BooleanExpression)p.Having
                }
            };

            // A TopValue of 0 or less leaves the row count unlimited; a value of 10 produces TOP
            // 10.
            if (entity.TopValue > 0)
            {
                querySpecification.TopRowFilter = new TopRowFilter
                {
                    Expression = new IntegerLiteral
                    {
                        Value = entity.TopValue.ToString()
                    }
                };
            }

            _ = entity.Attribute<ExpressionContext>().Model;

            List<ExpressionWithSortOrder> orderElements = new();

            // The same duplicate-Id renumbering as the data-spec overload, e.g. ids 2, 2 become 2,
            // 3.
            HashSet<int> columnIds = new(entity.Columns.Count);
            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                int id = item.Id;

                if (!columnIds.Add(item.Id))
                {
                    id = columnIds.Max() + 1;
                    columnIds.Add(id);
                }

                SelectScalarExpression selectElement = (SelectScalarExpression)item.AstPackage().Expression;

                selectElement.ColumnName = new IdentifierOrValueExpression
                {
                    Identifier = new Identifier
                    {
                        Value = id.ToString(),
                        QuoteType = QuoteType.SquareBracket //when column name is a reserved keyword, enclose it in brackets.
                    }
                };

                querySpecification.SelectElements.Add(selectElement);

                item.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs args) =>
                {
                    if (sender == item)
                    {
                        if (args?.PropertyName == nameof(StrategyChartSourceFieldEntity.Id))
                        {
                            selectElement.ColumnName.Identifier.Value = item.Id.ToString();
                        }
                    }
                };

                if (item.SortOrder == -1 || item.SortOrder == 1)
                {
                    MultiPartIdentifier mpi = new();

                    mpi.Identifiers.Add(selectElement.ColumnName.Identifier);

                    SortOrder so = item.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending;

                    ExpressionWithSortOrder eso = new()
                    {
                        SortOrder = so,
                        Expression = new ColumnReferenceExpression
                        {
                            This = false,
                            TableId = 0,
                            ColumnId = 0,
                            MultiPartIdentifier = mpi
                        }
                    };

                    orderElements.Add(eso);
                }
            }

            if (orderElements.Any())
            {
                querySpecification.OrderByClause = new OrderByClause();
                querySpecification.OrderByClause.OrderByElements.AddRange(orderElements);
            }

            return new SelectStatement
            {
                QueryExpression = querySpecification
            };
        }

        /// <summary>
        /// Builds the query for a link target. There is no DISTINCT and no renumbering, and aliases
        /// come from each node's DestField. Afterwards it records the column references that are
        /// still unbound in InputParam.
        /// </summary>
        public SelectStatement BuildQueryExpression(StrategyLinkTargetEntity entity)
        {
            IExpressionPackage p = entity.AstPackage();

            QuerySpecification querySpecification = new()
            {
                FromClause = (FromClause)p.From,
                WhereClause = p.Where == null ? null : new WhereClause
                {
                    SearchCondition = (BooleanExpression)p.Where
                },
                HavingClause = p.Having == null ? null : new HavingClause
                {
                    SearchCondition = (BooleanExpression)p.Having
                }
            };

            List<ExpressionWithSortOrder> orderElements = new();

            foreach (var item in entity.Nodes.Where(e => e.AstPackage().Expression != null))
            {
                SelectScalarExpression selectElement = (SelectScalarExpression)item.AstPackage().Expression;

                // DestField is used as the alias unchanged, so nodes sharing a DestField produce
                // duplicate alias names, and no handler follows later changes.
                selectElement.ColumnName = new IdentifierOrValueExpression
                {
                    Identifier = new Identifier
                    {
                        Value = item.DestField.ToString(),
                        QuoteType = QuoteType.SquareBracket //when column name is a reserved keyword, enclose it in brackets.
                    }
                };

                querySpecification.SelectElements.Add(selectElement);

                if (item.SortOrder == -1 || item.SortOrder == 1)
                {
                    MultiPartIdentifier mpi = new();

                    mpi.Identifiers.Add(selectElement.ColumnName.Identifier);

                    SortOrder so = item.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending;

                    ExpressionWithSortOrder eso = new()
                    {
                        SortOrder = so,
                        Expression = new ColumnReferenceExpression
                        {
                            This = false,
                            TableId = 0,
                            ColumnId = 0,
                            MultiPartIdentifier = mpi
                        }
                    };

                    orderElements.Add(eso);
                }
            }

            if (orderElements.Any())
            {
                querySpecification.OrderByClause = new OrderByClause();
                querySpecification.OrderByClause.OrderByElements.AddRange(orderElements);
            }

            // Matches column references marked This whose table and column ids are both 0 or less,
            // i.e. references not bound to a resolved table column.
            Func<SqlFragment, bool> func = node =>
                    node is ColumnReferenceExpression expression && expression.This &&
                    expression.TableId <= 0 && expression.ColumnId <= 0;

            // The whole query specification is searched, so matches in FROM, WHERE, HAVING and
            // ORDER BY are included along with the select list.
            var allSelectColumns = _corrector.Extract(querySpecification, func).Cast<ColumnReferenceExpression>()
                .ToList();

            // References are grouped by their first identifier part, and each group lists its
            // distinct last parts as {"name": ...} objects. For example, a.x, a.y, a.x and b.z
            // give {"a":[{"name":"x"},{"name":"y"}],"b":[{"name":"z"}]}; a one-part identifier is
            // both the key and the name.
            var inputParms = allSelectColumns.GroupBy(t => t.MultiPartIdentifier.Identifiers.First().Value)
                .ToDictionary(e => e.Key, e =>
                    e.Select(f => f.MultiPartIdentifier.Identifiers.Last().Value).Distinct().Select(g => new JObject
                    {
                        [@"name"] = g
                    }).ToList());

            // With no matching references, the empty dictionary serializes to "{}".
            entity.InputParam = JsonConvert.SerializeObject(inputParms) ?? "{}";

            return new SelectStatement
            {
                QueryExpression = querySpecification
            };
        }

        #endregion ISqlAbstractSyntaxTree Members
    }
}
