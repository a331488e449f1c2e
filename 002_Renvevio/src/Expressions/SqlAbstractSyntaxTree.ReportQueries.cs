/*
 * Builds SELECT statement syntax trees for four kinds of report entities: notification warnings,
 * report views, combined views and strategy chart data lists. Each overload reads the entity's
 * pre-built From, Where and Having fragments through AstPackage and wraps them in a
 * QuerySpecification. It then appends select columns under double-quoted aliases. The warning and
 * data-list builders also add ORDER BY entries for columns whose sort order is -1 or 1. The
 * combined-view builder makes one query per matched source table and per nested view, fills
 * missing column expressions with type-based defaults, and passes all the queries to
 * CombineQueryExpressions.
 */
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvevio.Expressions
{
    /// <summary>
    /// Sql Abstract Syntax Tree Generator
    /// </summary>
    internal partial class SqlAbstractSyntaxTree : ISqlAbstractSyntaxTree
    {
        /// <summary>
        /// Builds the select query to retrieve the details of a notification warning
        /// </summary>
        /// <param name="entity">notification warning entity</param>
        /// <returns>SelectStatement</returns>
        public SelectStatement BuildQueryExpression(WarningEntity entity)
        {
            // Distinct maps to DISTINCT or to no filter. The From fragment is cast directly, so it
            // must be a FromClause or the cast throws. Where and Having are wrapped only when
            // present, so a missing filter leaves that clause null.
            var query = new QuerySpecification
            {
                UniqueRowFilter = (entity.Distinct) ? UniqueRowFilter.Distinct : UniqueRowFilter.NotSpecified,
                FromClause = (FromClause)entity.AstPackage().From,
                WhereClause = entity.AstPackage().Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)entity.AstPackage().Where },
                HavingClause = entity.AstPackage().Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)entity.AstPackage().Having }
            };

            // Sort entries are collected apart from the select list so that an ORDER BY clause is
            // created only when at least one column sorts.
            var orderings = new List<ExpressionWithSortOrder>();

            // Columns with no expression are skipped completely and appear in neither the select
            // list nor the ordering.
            foreach (var field in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {

                var selectElement = (SelectScalarExpression)field.AstPackage().Expression;
                // The alias is the field name in double quotes; a field named Total becomes
                // "Total".
                selectElement.ColumnName = new IdentifierOrValueExpression { Identifier = new Identifier{ Value = field.FieldName, QuoteType = QuoteType.DoubleQuote}};
                query.SelectElements.Add(selectElement);

                // Only -1 (descending) and 1 (ascending) add an ordering; 0 or any other value
                // leaves the column unsorted. Entries follow the column order.
                if (field.SortOrder == -1 || field.SortOrder == 1)
                {
                    var multiPartIdentifer = new MultiPartIdentifier();
                    // The ORDER BY entry reuses the alias Identifier object, so rows are sorted by
                    // the output column name rather than by repeating its expression.
                    multiPartIdentifer.Identifiers.Add(selectElement.ColumnName.Identifier);

                    var sortOrder = field.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending;

                    var orderByElement = new ExpressionWithSortOrder
                    {
                        SortOrder = sortOrder,
                        Expression = new ColumnReferenceExpression
                        {
                            This = false, TableId = 0, ColumnId = 0, MultiPartIdentifier = multiPartIdentifer
                        }
                    };

                    orderings.Add(orderByElement);
                }
            }


            // With no sorting columns, OrderByClause is left unset.
            if (orderings.Any())
            {
                query.OrderByClause = new OrderByClause();
                query.OrderByClause.OrderByElements.AddRange(orderings);
            }

            return new SelectStatement { QueryExpression = query};
        }

        /// <summary>
        /// Builds the select query to retrieve the details of a report view
        /// </summary>
        /// <param name="entity">view entity</param>
        /// <param name="nameBuilder">filed name to use as alias</param>
        public SelectStatement BuildQueryExpression(ViewEntity entity, Func<ViewFieldEntity, string> nameBuilder)
        {
            // The package is fetched once and then supplies all three clauses.
            var expressionPackage = entity.AstPackage();

            //Create base query
            var baseQuery = new QuerySpecification
            {
                UniqueRowFilter = (entity.Distinct) ? UniqueRowFilter.Distinct : UniqueRowFilter.NotSpecified,
                FromClause = (FromClause)expressionPackage.From,
                WhereClause = expressionPackage.Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)expressionPackage.Where },
                HavingClause = expressionPackage.Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)expressionPackage.Having }
            };
            

            //Attach select columns
            foreach (var field in entity.Columns.Where(e => e.RowState != 8))
            {
                // Columns whose RowState is 8 are excluded by the loop. Every other column yields
                // a select element even without an expression, so the output has one column per
                // remaining field.
                var selectElement = new SelectScalarExpression();
                if (field.AstPackage().Expression != null)
                {
                    selectElement = (SelectScalarExpression)field.AstPackage().Expression;
                }
                else
                {
                    // A column with no expression still gets an empty-string literal, which keeps
                    // its position in the select list.
                    selectElement.Expression = new StringLiteral {Value = "''"};
                }
                // The alias comes from the caller's nameBuilder, not from FieldName. This overload
                // adds no ordering.
                var name = nameBuilder.Invoke(field);
                selectElement.ColumnName = new IdentifierOrValueExpression { Identifier = new Identifier { Value = name, QuoteType = QuoteType.DoubleQuote } };
                baseQuery.SelectElements.Add(selectElement);
            }

          

            return new SelectStatement { QueryExpression = baseQuery };
        }

        /// <summary>
        /// Builds the select query to retrieve the details of a report view's combined layers
        /// </summary>
        /// <param name="entity">view entity</param>
        /// <param name="nameBuilder">filed name to use as alias</param>
        public SelectStatement BuildQueryExpression(ViewCombineEntity entity, Func<ViewCombineFieldEntity, string> nameBuilder)
        {
            // Queries are collected in a fixed order: one for each source with a matching data
            // sheet, then one for each nested view.
            var queries = new List<QueryExpression>();
            var dataSheets = entity.Attribute<ExpressionContext>().Model;
            foreach (var source in entity.Sources)
            {
                // A source whose DataSheetId matches no data sheet in the context model is skipped
                // and produces no query.
                var dataSheet = dataSheets.FirstOrDefault(txv => txv.Id == source.DataSheetId);
                if (dataSheet != null)
                {
                    // The FROM clause is the data sheet's table name as a single double-quoted
                    // identifier, tagged with the source's TableId.
                    var text = new Identifier { Value = dataSheet.TableName, QuoteType = QuoteType.DoubleQuote };
                    var multiPartIdentifier = new MultiPartIdentifier();
                    multiPartIdentifier.Identifiers.Add(text);

                    var from = new TableReferenceExpression
                    {
                        This = false, TableId = source.TableId, MultiPartIdentifier = multiPartIdentifier
                    };

                    var baseQuery = new QuerySpecification
                    {
                        UniqueRowFilter = (entity.Distinct)
                            ? UniqueRowFilter.Distinct
                            : UniqueRowFilter.NotSpecified,
                        FromClause = new FromClause {TableReferences = new List<TableReference> {from}},
                        WhereClause = source.AstPackage().Where == null
                            ? null
                            : new WhereClause {SearchCondition = (BooleanExpression)source.AstPackage().Where},
                        HavingClause = source.AstPackage().Having == null
                            ? null
                            : new HavingClause {SearchCondition = (BooleanExpression)source.AstPackage().Having}
                    };

                    // Only fills that are not removed and that target this source's data sheet id
                    // become select columns of this source's query.
                    var fillAssigned = entity.Fills.Where(e => e.RowState != ViewCombineEntity.RemovedState).ToList().Where(e => e.SourceId == source.DataSheetId);
                    foreach (var item in fillAssigned)
                    {
                        // A fill is dropped if its target is not a live combined column, either
                        // because the column was removed or because its id is unknown.
                        var field = entity.Columns.Where(e => e.RowState != ViewCombineEntity.RemovedState)
                            .FirstOrDefault(e => e.Id == item.TargetFieldId);

                        if (field != null)
                        {
                            var selectElement = new SelectScalarExpression();
                            if (item.AstPackage().Expression != null)
                            {
                                selectElement = (SelectScalarExpression) item.AstPackage().Expression;
                            }
                            else
                            {
                                // With no fill expression, the default depends on the target
                                // column's Type: 3 gives the literal "0", 4 gives the function
                                // call with id 1004, and 1 or any other value gives the
                                // empty-string literal.
                                switch (field.Type)
                                {
                                    case 1:
                                        selectElement.Expression = new StringLiteral {Value = "''"};
                                        break;
                                    case 3:
                                        selectElement.Expression = new StringLiteral {Value = "0"};
                                        break;
                                    case 4:
                                        selectElement.Expression = new FunctionCall {FunctionId = 1004 };
                                        break;
                                    default:
                                        selectElement.Expression = new StringLiteral {Value = "''"};
                                        break;
                                }
                            }

                            // The name is built from the combined column rather than the fill, so
                            // every source query aliases the same target column with the same
                            // name.
                            var name = nameBuilder.Invoke(field);
                            selectElement.ColumnName = new IdentifierOrValueExpression
                            {
                                Identifier = new Identifier {Value = name, QuoteType = QuoteType.DoubleQuote}
                            };
                            baseQuery.SelectElements.Add(selectElement);
                        }
                    }
                    // GenerateGroupby is called only after the select list is complete, so it sees
                    // every column. Its result replaces any GroupByClause.
                    baseQuery.GroupByClause = GenerateGroupby(baseQuery);
                    queries.Add(baseQuery);
                }
            }

            // Each nested view supplies its own From, Where and Having, but the DISTINCT setting
            // comes from the combined entity.
            foreach (var view in entity.Views)
            {
                var expressionPackage = view.AstPackage();

                //Create base query
                var baseQuery = new QuerySpecification
                {
                    UniqueRowFilter = (entity.Distinct) ? UniqueRowFilter.Distinct : UniqueRowFilter.NotSpecified,
                    FromClause = (FromClause)expressionPackage.From,
                    WhereClause = expressionPackage.Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)expressionPackage.Where },
                    HavingClause = expressionPackage.Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)expressionPackage.Having }
                };
                
                //Attach fill columns
                foreach (var field in view.Columns.Where(e => e.RowState != ViewCombineEntity.RemovedState))
                {
                    // A view column is linked to a combined column through its FieldId; view
                    // columns with no live match are left out.
                    var fillField = entity.Columns.Where(e => e.RowState != ViewCombineEntity.RemovedState)
                        .FirstOrDefault(e => e.Id == field.FieldId);

                    if (fillField != null)
                    {
                        var selectElement = new SelectScalarExpression();

                        if (field.AstPackage().Expression != null)
                        {
                            selectElement = (SelectScalarExpression)field.AstPackage().Expression;
                        }
                        else
                        {
                            // This uses the same type-based defaults as the source branch, so a
                            // column missing an expression gets the same default from both sources
                            // and views.
                            switch (fillField.Type)
                            {
                                case 1:
                                    selectElement.Expression = new StringLiteral {Value = "''"};
                                    break;
                                case 3:
                                    selectElement.Expression = new StringLiteral {Value = "0"};
                                    break;
                                case 4:
                                    selectElement.Expression = new FunctionCall {FunctionId = 1004 };
                                    break;
                                default:
                                    selectElement.Expression = new StringLiteral {Value = "''"};
                                    break;
                            }

                        }


                        // The alias is again taken from the combined column, which keeps the
                        // column names the same as in the source queries.
                        var name = nameBuilder.Invoke(fillField);
                        selectElement.ColumnName = new IdentifierOrValueExpression{Identifier =new Identifier {Value = name, QuoteType = QuoteType.DoubleQuote }};
                        baseQuery.SelectElements.Add(selectElement);
                    }
                }

                baseQuery.GroupByClause = GenerateGroupby(baseQuery);
                queries.Add(baseQuery);

            }
            // The list holds all source queries first and then all view queries.
            // CombineQueryExpressions receives them with 0 and the negation of Distinct.
            var expression = CombineQueryExpressions(queries, 0, !entity.Distinct);

            return new SelectStatement {QueryExpression = expression};
        }


        /// <summary>
        /// Builds the select query to retrieve the details of a strategy chart data source
        /// </summary>
        /// <param name="entity">chart source entity</param>
        public SelectStatement BuildQueryExpressionForDataList(StrategyChartSourceEntity entity)
        {
            // The package supplies the From, Where and Having clauses of the single query this
            // method builds.
            var expressionPackage = entity.AstPackage();

            //Create base query
            var baseQuery = new QuerySpecification
            {
                UniqueRowFilter = (entity.Distinct) ? UniqueRowFilter.Distinct : UniqueRowFilter.NotSpecified,
                FromClause = (FromClause)expressionPackage.From,
                WhereClause = expressionPackage.Where == null ? null : new WhereClause { SearchCondition = (BooleanExpression)expressionPackage.Where },
                HavingClause = expressionPackage.Having == null ? null : new HavingClause { SearchCondition = (BooleanExpression)expressionPackage.Having }
            };

            _ = entity.Attribute<ExpressionContext>().Model;

            var orderings = new List<ExpressionWithSortOrder>();

            // The set holds the integer ids already used as aliases and starts with capacity for
            // every column.
            var nameSet = new HashSet<int>(entity.Columns.Count);

            foreach (var item in entity.Columns.Where(e => e.AstPackage().Expression != null))
            {
                var id = item.Id;
                // A repeated id is replaced by one more than the largest id used so far. For ids
                // 5, 5 and 2 the aliases become "5", "6" and "2": the second 5 fails to add, and
                // the maximum so far, 5, plus 1 gives 6.
                if (!nameSet.Add(item.Id))
                {
                    id = nameSet.Max() + 1;
                    nameSet.Add(id);
                }

                var selectElement = (SelectScalarExpression)item.AstPackage().Expression;
                // The alias is the numeric id as text, in double quotes.
                selectElement.ColumnName= new IdentifierOrValueExpression { Identifier = new Identifier { Value = id.ToString(), QuoteType = QuoteType.DoubleQuote } };
                baseQuery.SelectElements.Add(selectElement);

                // The handler captures this select element and rewrites its alias in place
                // whenever the item's Id changes. The ORDER BY entry shares the same Identifier
                // object, so its column reference changes with it. The handler is never detached
                // here.
                item.PropertyChanged += (sender, args) =>
                {
                    if (sender == item)
                    {
                        if (args?.PropertyName == nameof(item.Id))
                        {
                            selectElement.ColumnName.Identifier.Value = item.Id.ToString();
                        }
                    }
                };

                // The same rule as for warnings applies: only -1 and 1 add descending or ascending
                // entries, in column order.
                if (item.SortOrder == -1 || item.SortOrder == 1)
                {
                    var multiPartIdentifer = new MultiPartIdentifier();
                    multiPartIdentifer.Identifiers.Add(selectElement.ColumnName.Identifier);

                    var sortOrder = item.SortOrder == -1 ? SortOrder.Descending : SortOrder.Ascending;

                    var orderByElement = new ExpressionWithSortOrder
                    {
                        SortOrder = sortOrder,
                        Expression = new ColumnReferenceExpression
                        {
                            This = false,
                            TableId = 0,
                            ColumnId = 0,
                            MultiPartIdentifier = multiPartIdentifer
                        }
                    };

                    orderings.Add(orderByElement);
                }
            }


            // If no column sorts, the query has no OrderByClause.
            if (orderings.Any())
            {
                baseQuery.OrderByClause = new OrderByClause();
                baseQuery.OrderByClause.OrderByElements.AddRange(orderings);
            }


            return new SelectStatement { QueryExpression = baseQuery };
        }



    }
}
