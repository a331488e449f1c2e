/*
 * Reads a data list's rows by running its parsed query, either as one page of every row or as the
 * distinct values of one output column. Both public methods go through RunStrategyDataListAsync,
 * which temporarily rewrites the stored QuerySpecification, translates and executes it, then
 * restores the saved clauses in a finally block so the entity's AST is left as before. The entity
 * must already carry a parsed Query, as ParseStrategyDataListEntityAsync or DecompressEntityAsync
 * leaves it; otherwise the result is empty. Failures during translation or execution are only
 * logged, so callers get no rows rather than an exception.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql.Ast;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class StrategyRepository : RepositoryBase, IStrategyRepository
    {
        /// <summary>
        /// One page of the data list's rows (PageIndex is 1-based) with the number of all rows.
        /// </summary>
        public async Task<Tuple<object, int>> GetStrategyDataListSingleOutputAsync(StrategyChartSourceEntity entity, UserContext profile, StrategyPagingRequest request)
        {
            // The whole result is loaded, since RunStrategyDataListAsync clears OFFSET, and paging
            // happens in memory afterwards.
            var dataTable = await RunStrategyDataListAsync(entity, null);
            var total = dataTable.Rows.Count;
            // Clone copies the column schema without rows, so ImportRow can add the page's rows.
            var page = dataTable.Clone();
            // For example, PageIndex 3 and PageSize 20 skip 40 rows and return rows 41 to 60; a
            // PageIndex of 0 or below is clamped to skip 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            foreach (var row in dataTable.Rows.Cast<DataRow>().Skip(skip).Take(request.PageSize))
            {
                page.ImportRow(row);
            }
            return Tuple.Create<object, int>(page, total);
        }

        /// <summary>
        /// The distinct values of the data list's (first) column.
        /// </summary>
        public async Task<object> GetStrategyDataListSingleColumnOutputAsync(StrategyChartSourceEntity entity, UserContext profile)
        {
            // Takes the first column whose parsed expression is a SelectElement; with none,
            // element is null and the full query runs, so index 0 below is then its first output
            // column.
            var element = entity.Columns?.Select(e => e.AstPackage().Expression).OfType<SelectElement>().FirstOrDefault();
            var dataTable = await RunStrategyDataListAsync(entity, element);
            // A failed or unparsed query gives a table with no columns, where e[0] would throw.
            if (dataTable.Columns.Count == 0)
            {
                return new List<object>();
            }
            // Nulls and DBNull are dropped, and Distinct compares the boxed values with Equals.
            return dataTable.Rows.Cast<DataRow>().Select(e => e[0]).Where(e => e != null && e != DBNull.Value).Distinct().ToList();
        }

        /// <summary>
        /// Runs the data list's query over its source tables; with an element, only that output
        /// is selected, distinct. Failures are logged and give an empty table.
        /// </summary>
        private async Task<DataTable> RunStrategyDataListAsync(StrategyChartSourceEntity entity, SelectElement element)
        {
            var dataTable = new DataTable();
            // Both casts must succeed, or an empty table with no columns is returned.
            if (!(entity.AstPackage().Query is SelectStatement select) || !(select.QueryExpression is QuerySpecification query))
            {
                return dataTable;
            }
            // These four clauses are the only ones changed below, and the finally block restores
            // each of them.
            var oldElements = query.SelectElements;
            var oldUnique = query.UniqueRowFilter;
            var oldPagination = query.OffsetClause;
            var oldOrderBy = query.OrderByClause;
            if (element != null)
            {
                query.SelectElements = new List<SelectElement> { element };
                query.UniqueRowFilter = UniqueRowFilter.Distinct;
                // ORDER BY is removed because, with DISTINCT, SQL Server accepts only order items
                // that appear in the select list.
                query.OrderByClause = null;
            }
            // Clearing OFFSET returns every row and ignores any stored paging.
            query.OffsetClause = null;
            var limit = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
            var datasheets = await GetTemplateSheetAndFields(e => limit.Contains(e.Id),
                e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name },
                e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId },
                true);
            // The context attached during parsing is reused when present; otherwise a fresh one is
            // created.
            var expContext = (entity.Attribute<ExpressionContext>() ?? _sqlAbstractSyntaxTree.CreateContext())
                .WithModel(datasheets).WithOption(new ExpressionContextOption(false, false, true));
            try
            {
                _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
                var command = expContext.RelationalCommandBuilder.Build();
                var parameterObject = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));
                using RelationalDataReader reader = await command.ExecuteReaderAsync(parameterObject);
                dataTable.Load(reader.DbDataReader);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute strategy datalist command");
            }
            finally
            {
                query.SelectElements = oldElements;
                query.UniqueRowFilter = oldUnique;
                query.OffsetClause = oldPagination;
                query.OrderByClause = oldOrderBy;
            }
            return dataTable;
        }
    }
}
