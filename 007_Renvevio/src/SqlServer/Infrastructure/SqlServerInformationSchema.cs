/*
 * Reads SQL Server catalog metadata through EF Core sets mapped to catalog rows: stored procedure
 * names, procedure parameters, table columns, and whether a view or table exists. Each method
 * takes the DbContext from the given provider and builds a LINQ query over one catalog entity. The
 * list queries run with AsNoTracking, and the procedure listing filters, orders, counts and then
 * fetches a single page. The class has no fields, so calls share no state.
 */
using Antlr4.Runtime.Misc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.SqlServer.Infrastructure
{
    class SqlServerInformationSchema : IInformationSchema
    {
        public SqlServerInformationSchema()
        {
        }

        public async Task<PagingResult<StoredProcedureEntity>> GetProcedureAsync([NotNull] IDbContextProvider contextProvider, StoredProcedurePagingRequest request)
        {
            DbContext ctx = contextProvider.Context;

            string procedure = "P";
            // Only rows whose Type is "P" and whose Category is 0 are listed; the filter predicate
            // below narrows this further.
            var query = ctx.Set<SysObjectEntity>().Where(c => c.Type == procedure && c.Category == 0);
            Expression<Func<SysObjectEntity, bool>> predicate = e => true;

            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                // A filter matching the context's SqlLikeRegex goes to LIKE unchanged so its
                // wildcards take effect; any other filter becomes a plain substring match.
                if (ctx.SqlLikeRegex().IsMatch(request.Filter))
                {
                    predicate = e => EF.Functions.Like(e.Name, request.Filter);
                }
                else
                {
                    predicate = (e => e.Name.Contains(request.Filter));
                }
            }

            // Ordering by name before Skip/Take keeps page boundaries stable between requests.
            query = query.Where(predicate).OrderBy(e => e.Name);

            var dataQuery = query.Select(e => new StoredProcedureEntity { Name = e.Name });
            // The total is counted over all matches before paging, so it does not depend on the
            // page requested.
            var total = await dataQuery.CountAsync();

            // 대상 페이지의 시작 행 index
            var startRowIndex = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            // With PageIndex 3 and PageSize 20, rows 40 to 59 are returned; PageIndex 0 or less is
            // clamped to start at row 0.
            var result = await dataQuery
                .Skip(startRowIndex)
                .Take(request.PageSize)
                .AsNoTracking()
                .ToListAsync();

            return new PagingResult<StoredProcedureEntity>(request.PageIndex, request.PageSize, total, result);
        }

        public async Task<IList<StoredProcedureParamEntity>> GetProcedureParamAsync([NotNull] IDbContextProvider contextProvider,  string name)
        {
            DbContext ctx = contextProvider.Context;

            var query = ctx.Set<InfoSchemaParameter>().Where(e => e.SpecificName == name);

            // Parameters are matched by specific name only, so same-named procedures in different
            // schemas are merged; a mode of "INOUT" sets both IsInput and IsOutput.
            List<StoredProcedureParamEntity> queryResult = await query.Select(e => new StoredProcedureParamEntity
            {
                Name = e.ParameterName,
                Length = e.CharacterMaximumLength,
                IsInput = e.ParameterMode == "IN" || e.ParameterMode == "INOUT" ? true : false,
                IsOutput = e.ParameterMode == "OUT" || e.ParameterMode == "INOUT" ? true : false,
                Type = e.DataType,
                Seq = e.OrdinalPosition,
                PageTypeKey = e.Udt_Name
            }).AsNoTracking().ToListAsync();

            return queryResult;
        }

        public async Task<List<DataFieldEntity>> GetTableSchemaAsync(IDbContextProvider contextProvider, string name)
        {
            DbContext ctx = contextProvider.Context;
            string database = ctx.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalConnection>().DbConnection.Database;

            // Columns are matched by table name alone, so same-named tables in different schemas
            // have their columns merged.
            var query = ctx.Set<InfoSchemaColumn>().Where(c => c.TableName == name)
                        .Select(c => new DataFieldEntity { Column = c.ColumnName, Seq = c.Seq });

            var queryResult = await query.AsNoTracking().ToListAsync();
            return queryResult;
        }

        public Task<bool> HasViewAsync([NotNull] IDbContextProvider contextProvider, string name)
        {
            var query = contextProvider.Context.Set<InfoSchemaView>();
            // The name must match exactly, in any schema; the query task is returned without
            // awaiting.
            return query.AnyAsync(e => e.Name == name);
        }

        public Task<bool> HasTableAsync(IDbContextProvider contextProvider, string name)
        {
            var query = contextProvider.Context.Set<InfoSchemaTable>();
            // Works like HasViewAsync, but over the table catalog set.
            return query.AnyAsync(e => e.Name == name);
        }
    }
}
