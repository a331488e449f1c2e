/*
 * Builds and runs a SELECT DISTINCT over one classify column of a data spec list and returns those
 * values as a DataTable for the requested drill-down level. The list's SQL syntax tree has its
 * paging and ordering removed. It is then narrowed by filters for earlier levels, an optional
 * field spec's stored filter and unique-value conditions, and wrapped as derived table "e" so that
 * one column can be selected from it. Sheet and field metadata are attached to the expression
 * context before translation, and the command is built only after that. Errors while building or
 * executing are logged and yield an empty table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Zennemex.Renvevio.Sql;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// request.Level says how many classify columns take part: the last one supplies the values
        /// listed, and the earlier ones are matched against ClassFilters.
        /// </summary>
        private async Task<DataTable> ClassifyAsync(DataSpecPagingRequest request, DataSpecListEntity entity)
        {
            try
            {
                // Only visible columns flagged Classify that have an expression count, kept in
                // their list order, so Level 3 takes the first three such columns and a Level of
                // zero or less takes none.
                var definedCols = entity.Columns.Where(e => !e.Hide && e.Classify && !string.IsNullOrEmpty(e.Expression))
                    .Take(request.Level)
                    .ToList();
                var col = definedCols.LastOrDefault();
                // With no eligible column the method returns an empty table without querying.
                if (col == null)
                {
                    return new DataTable();
                }
                // After this, definedCols holds only the parent levels; with Level 3 it holds the
                // first two columns while col is the third.
                definedCols.RemoveAt(definedCols.Count - 1); // Remove <col>

                var astPackage = entity.AstPackage();
                var select = astPackage.Query as SelectStatement;
                var query = (select.QueryExpression as QuerySpecification);
                // Paging and ordering are cleared because the query becomes a derived table under
                // DISTINCT, so the value list is drawn from every matching row.
                query.TopRowFilter = null;
                query.OffsetClause = null;
                query.OrderByClause = null;

                var expContext = _sqlAbstractSyntaxTree.CreateContext();
                // Level filters apply only when at least one entry is non-empty; a null list or
                // all-empty entries leaves the query as it is.
                if (request.ClassFilters?.Any(e => !string.IsNullOrEmpty(e)) == true)
                {
                    BuildClassFilterExpression(expContext, query, definedCols, request.ClassFilters);
                }

                TemplateFieldSpecEntity fieldSpec = null;
                if (request.FieldId > 0)
                {
                    // Only the spec columns used below are projected; an unknown id leaves
                    // fieldSpec null, which skips the spec filter and unique conditions.
                    fieldSpec = await EntityQuery<TemplateFieldSpecEntity>(false)
                        .Select(e => new TemplateFieldSpecEntity
                        {
                            Id = e.Id,
                            TemplateId = e.TemplateId,
                            TableId = e.TableId,
                            SpecId = e.SpecId,
                            SpecType = e.SpecType,
                            SpecFilter = e.SpecFilter,
                            SpecAstFilter = e.SpecAstFilter,
                            SpecIdMapping = e.SpecIdMapping,
                            UniqueFields = e.UniqueFields,
                        })
                        .FirstOrDefaultAsync(e => e.Id == request.FieldId);
                }

                var sources = entity.Sources.Select(e => e.TableId).ToList();
                // By default metadata is loaded only for the list's source sheets.
                Expression<Func<DataSheetEntity, bool>> expWhere = e => sources.Contains(e.Id);
                BooleanExpression condition = null;
                if (fieldSpec != null)
                {
                    if (fieldSpec.SpecAstFilter != null)
                    {
                        condition = _sqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(fieldSpec.SpecAstFilter)?.Where;
                    }
                    if (condition != null)
                    {
                        // With a stored spec filter, sheets whose Owner equals the spec's
                        // TemplateId are loaded as well.
                        expWhere = e => (sources.Contains(e.Id) || e.Owner == fieldSpec.TemplateId)
                        ;
                    }
                }

                var clause = query.WhereClause;
                var searchConditions = new List<BooleanExpression>();
                if (request.FieldId > 0 && fieldSpec != null && request.Unique != null)
                {
                    GenerateUniqueExpressions(expContext, query, fieldSpec, request.Unique, searchConditions);
                }
                if (condition != null)
                {
                    // Each Insert(0) pushes the earlier entries back, giving the order original
                    // WHERE, spec filter, unique conditions; for example [u1] becomes [spec, u1]
                    // here and then [where, spec, u1] below.
                    searchConditions.Insert(0, new BooleanParenthesisExpression() { Expression = condition });
                }

                BooleanExpression combined;
                if (clause != null)
                {
                    // Parenthesising the existing condition keeps an OR inside it from mixing with
                    // the added terms once they are combined.
                    combined = !(clause.SearchCondition is BooleanParenthesisExpression)
                        ? new BooleanParenthesisExpression() { Expression = clause.SearchCondition }
                        : clause.SearchCondition;

                    searchConditions.Insert(0, combined);
                }

                if (searchConditions.Any())
                {
                    // The WHERE clause is replaced only when there is something to combine,
                    // otherwise the query keeps no WHERE.
                    query.WhereClause = new WhereClause()
                    {
                        SearchCondition = _sqlAbstractSyntaxTree.CombineBooleanExpressions(searchConditions, true),
                    };
                }

                var models = await GetTemplateSheetAndFields(
                    expWhere,
                    e => new DataSheetEntity()
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name,
                    },
                    e => new DataFieldEntity()
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name,
                        NormalizedId = e.NormalizedId,
                    },
                    true);

                // The outer query reads the column as "e"."<col.Id>", so the inner query's column
                // is addressed by the classify column's Id.
                var eid = new Identifier() { Value = "e", QuoteType = QuoteType.DoubleQuote };
                var cid = new Identifier() { Value = col.Id.ToString(), QuoteType = QuoteType.DoubleQuote };
                var sqry = new QuerySpecification()
                {
                    UniqueRowFilter = UniqueRowFilter.Distinct,
                    FromClause = new FromClause(),
                };
                var multiParts = new MultiPartIdentifier();
                multiParts.Identifiers.Add(eid);
                multiParts.Identifiers.Add(cid);
                var colRef = new ColumnReferenceExpression()
                {
                    This = false,
                    TableId = 0,
                    ColumnId = 0,
                    MultiPartIdentifier = multiParts,
                };
                sqry.FromClause.TableReferences.Add(new QueryDerivedTable()
                {
                    QueryExpression = query,
                    Alias = eid,
                });
                sqry.SelectElements.Add(new SelectScalarExpression() { Expression = colRef });
                OrderByClause orderByClause = null;
                // Only an explicit Ascending value sorts ascending; any other SortOrder value,
                // including an unset one, sorts descending.
                if (col.SortOrder == (int)SortOrder.Ascending)
                {
                    orderByClause = new OrderByClause();
                    orderByClause.OrderByElements.Add(new ExpressionWithSortOrder()
                    {
                        Expression = colRef,
                        SortOrder = SortOrder.Ascending,
                    });
                }
                else
                {
                    orderByClause = new OrderByClause();
                    orderByClause.OrderByElements.Add(new ExpressionWithSortOrder()
                    {
                        Expression = colRef,
                        SortOrder = SortOrder.Descending,
                    });
                }
                sqry.OrderByClause = orderByClause;

                // The metadata is attached here, before Translate runs on the outer query.
                expContext.WithModel(models);

                _sqlAbstractSyntaxTree.Translator.Translate(sqry, expContext);

                if (request.FieldId > 0)
                {
                    if (!string.IsNullOrWhiteSpace(request.Param))
                    {
                        // Param is registered as a row source only for field-bound requests with a
                        // non-blank Param, after translation and before the command is built.
                        expContext.ParameterValueProvider.TryAddRowSource(request.Param, out var rowSource);
                    }
                }

                var dataTable = new DataTable();
                try
                {
                    var command = expContext.RelationalCommandBuilder.Build();
                    // Parameters are keyed by their invariant names, and each is given the
                    // context's parameter value provider as its value.
                    var parameterObj = DbContextProvider.CreateParameterObject(
                        command.Parameters.ToDictionary(
                            e => e.InvariantName,
                            e => (object)expContext.ParameterValueProvider
                        )
                    );
                    using (var reader = await command.ExecuteReaderAsync(parameterObj))
                    {
                        // DataTable.Load takes its columns from the reader's schema and reads
                        // every row.
                        dataTable.Load(reader.DbDataReader);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is only logged, so the caller receives an empty table and cannot
                    // tell a failure from a query that returned no values.
                    _logger.LogWarning(ex, "Failed to execute dataspec-tablelist-classify command=");
                }

                return dataTable;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
