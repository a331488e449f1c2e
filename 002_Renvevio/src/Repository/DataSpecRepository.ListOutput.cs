/*
 * Runs a list entity's parsed query and returns one page of its rows with the total count. The
 * query tree is taken from the entity's AST package and changed in place while it runs, then put
 * back. The sheet and field model for the entity's sources is loaded first so class filters can be
 * added and the tree can be translated into a database command. Every matching row is read into a
 * DataTable, and paging is done in memory afterwards.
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
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {
        /// <summary>
        /// One page of the list's rows (PageIndex is 1-based, narrowed by the class filters) as a
        /// DataTable, with the number of all matching rows. Failures are logged and give an empty
        /// table.
        /// </summary>
        public async Task<Tuple<object, int>> GetListEntityAstOutputAsync(DataSpecListEntity entity, DataSpecPagingRequest request)
        {
            var dataTable = new DataTable();
            // Anything other than a select over a single query specification returns an empty
            // table with a count of 0.
            if (!(entity.AstPackage().Query is SelectStatement select) || !(select.QueryExpression is QuerySpecification query))
            {
                return Tuple.Create<object, int>(dataTable, 0);
            }
            // The tree belongs to the entity and is edited in place, so its offset and where
            // condition are kept here and restored in finally.
            var oldPagination = query.OffsetClause;
            var oldWhere = query.WhereClause?.SearchCondition;
            // With the offset removed, the database returns every matching row, which lets the
            // total be counted below.
            query.OffsetClause = null;
            var sources = entity.Sources?.Select(e => e.TableId).ToList() ?? new List<int>();
            var all = await GetTemplateSheetAndFields(e => sources.Contains(e.Id),
                e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name },
                e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, Column = e.Column, Name = e.Name, NormalizedId = e.NormalizedId },
                true);
            var expContext = _sqlAbstractSyntaxTree.CreateContext().WithModel(all);
            try
            {
                // Class filters apply only when at least one filter is non-empty; only visible
                // classify columns with an expression take part.
                if (request.ClassFilters?.Any(e => !string.IsNullOrEmpty(e)) == true && entity.Columns != null)
                {
                    var classify = entity.Columns.Where(e => !e.Hide && e.Classify && !string.IsNullOrEmpty(e.Expression)).ToList();
                    BuildClassFilterExpression(expContext, query, classify, request.ClassFilters);
                }
                _sqlAbstractSyntaxTree.Translator.Translate(query, expContext);
                var command = expContext.RelationalCommandBuilder.Build();
                using RelationalDataReader reader = await command.ExecuteReaderAsync(
                    DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider)));
                dataTable.Load(reader.DbDataReader);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to execute dataspec-list command");
            }
            finally
            {
                query.OffsetClause = oldPagination;
                // The saved condition is put back only when the query had a where clause both
                // before and after.
                if (query.WhereClause != null && oldWhere != null)
                {
                    query.WhereClause.SearchCondition = oldWhere;
                }
            }
            var total = dataTable.Rows.Count;
            // Clone copies the columns but no rows, and ImportRow then copies each row of the page
            // into it.
            var page = dataTable.Clone();
            // For example, PageIndex 2 with PageSize 10 skips 10 rows and keeps rows 11 to 20. An
            // index of 0 or below gives the first page.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            foreach (var row in dataTable.Rows.Cast<DataRow>().Skip(skip).Take(request.PageSize))
            {
                page.ImportRow(row);
            }
            return Tuple.Create<object, int>(page, total);
        }
    }
}
