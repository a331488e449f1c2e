/*
 * Answers schema questions about the connected database by querying EF Core sets mapped to
 * information-schema data: whether a view or table with a given name exists, which stored
 * procedures exist (filtered and paged), a procedure's parameters and a table's columns. Each
 * method reads the context from the supplied provider on every call, so the class keeps no state
 * of its own. The procedure and column lookups are limited to the catalog of the context's current
 * connection, while the view, table and parameter lookups match on name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Postgre.Infrastructure
{
    internal class PostgreInformationSchema : IInformationSchema
    {
        public Task<bool> HasViewAsync(IDbContextProvider contextProvider, string name)
        {
            return contextProvider.Context.Set<InfoSchemaView>().AnyAsync(e => e.Name == name);
        }

        public async Task<PagingResult<StoredProcedureEntity>> GetProcedureAsync(IDbContextProvider contextProvider,
            StoredProcedurePagingRequest request)
        {
            var context = contextProvider.Context;
            // The catalog name comes from the live connection's Database property, so only
            // routines in the database this context is connected to are listed.
            var connection = context.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalConnection>();
            string databaseName = connection.DbConnection.Database;
            var typeFunc = "PROCEDURE";
            var query = context.Set<InfoSchemaRoutine>().Where(c => c.Type == typeFunc && c.Catalog == databaseName);

            Expression<Func<InfoSchemaRoutine, bool>> filterCondition = e => true;
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                // A filter that matches SqlLikeRegex is passed unchanged as a LIKE pattern; any
                // other filter is matched as a plain substring of the routine name.
                if (context.SqlLikeRegex().IsMatch(request.Filter))
                {
                    filterCondition = e => EF.Functions.Like(e.Name, request.Filter);
                }
                else
                {
                    filterCondition = e => e.Name.Contains(request.Filter);
                }
            }

            //custom query
            query = query.Where(filterCondition).OrderBy(e => e.Name);

            var dataQuery = query.Select(e => new StoredProcedureEntity
            {
                Name = e.Name
            });
            // The total is counted before Skip/Take, so it covers every matching procedure, not
            // just the current page.
            var total = await dataQuery.CountAsync();
            //paging
            var skip = System.Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            // For example, PageIndex 3 and PageSize 20 skip 40 rows; a PageIndex of 0 or below is
            // clamped to skip 0 instead of going negative.
            var items = await dataQuery.Skip(skip).Take(request.PageSize)
                .AsNoTracking().ToListAsync();
            return new PagingResult<StoredProcedureEntity>(request.PageIndex, request.PageSize, total, items);
        }

        public async Task<IList<StoredProcedureParamEntity>> GetProcedureParamAsync(IDbContextProvider contextProvider,
            string name)
        {
            // Several routines can share one name, so every specific name for it is collected;
            // this query is composed into the parameter query below rather than run on its own.
            var specificNames = contextProvider.Context.Set<InfoSchemaRoutine>().Where(r => r.Name == name).Select(r => r.SpecificName);
            return await contextProvider.Context.Set<InfoSchemaParameter>().Where(c => specificNames.Contains(c.Name)).OrderBy(c => c.Seq)
                .Select(c => new StoredProcedureParamEntity
                {
                    Name = c.ParameterName,
                    Type = c.Type,
                    Length = c.Length.ToString(),
                    Seq = c.Seq
                }).AsNoTracking().ToListAsync();
        }

        public async Task<List<DataFieldEntity>> GetTableSchemaAsync(IDbContextProvider contextProvider, string name)
        {
            var context = contextProvider.Context;
            var connection = context.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalConnection>();
            string databaseName = connection.DbConnection.Database;
            // No ordering is applied, so Seq is returned for each column but the list order is not
            // guaranteed.
            return await context.Set<InfoSchemaColumn>().Where(c => c.TableName == name && c.Catalog == databaseName)
                .Select(c =>
                    new DataFieldEntity
                    {
                        Column = c.ColumnName,
                        Seq = c.Seq
                    }).AsNoTracking().ToListAsync();
        }

        public Task<bool> HasTableAsync(IDbContextProvider contextProvider, string name)
        {
            return contextProvider.Context.Set<InfoSchemaTable>().AnyAsync(e => e.Name == name);
        }
    }
}
