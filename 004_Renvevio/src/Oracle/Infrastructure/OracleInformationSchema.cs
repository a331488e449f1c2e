/*
 * Answers schema questions about the Oracle database through the keyless view entities on the
 * context. It covers paged lookup of stored procedures by name, a procedure's arguments in order,
 * a table's columns, and whether a table or view exists. Each method reads contextProvider.Context
 * on every call, so the class holds no state of its own. The list queries use AsNoTracking.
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

namespace Renvevio.Oracle.Infrastructure
{
    internal class OracleInformationSchema : IInformationSchema
    {
        public OracleInformationSchema()
        {
        }

        public async Task<PagingResult<StoredProcedureEntity>> GetProcedureAsync([NotNull] IDbContextProvider contextProvider, StoredProcedurePagingRequest request)
        {
            var context = contextProvider.Context;

            const string procedure = "PROCEDURE";

            // Only USER_OBJECTS rows whose type equals PROCEDURE are considered.
            IQueryable<InfoSchemaUserObject> query = context.Set<InfoSchemaUserObject>().Where(c => c.Type == procedure);

            Expression<Func<InfoSchemaUserObject, bool>> headPredicate = e => true;

            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                // When the filter matches the context's LIKE-pattern regex, it is passed to LIKE
                // as written, wildcards included. Any other non-blank filter becomes a substring
                // test through Contains. A null or whitespace filter keeps the always-true
                // predicate, so every procedure is listed.
                if (context.SqlLikeRegex().IsMatch(request.Filter))
                {
                    headPredicate = e => EF.Functions.Like(e.Name, request.Filter);
                }
                else
                {
                    headPredicate = e => e.Name.Contains(request.Filter);
                }
            }

            query = query.Where(headPredicate).OrderBy(e => e.Name);

            var dataQuery = query.Select(e => new StoredProcedureEntity
            {
                Name = e.Name
            });

            // The count runs on the filtered query before paging, so total covers all matches
            // rather than just one page.
            int total = await dataQuery.CountAsync();

            // Pages start at 1. For example, PageIndex 3 with PageSize 20 skips 40 rows. PageIndex
            // 0 or below gives a negative product, which is clamped to 0, so the first page is
            // returned.
            int skip = Math.Max(0, ((request.PageIndex - 1) * request.PageSize));

            List<StoredProcedureEntity> items = await dataQuery
                .Skip(skip)
                .Take(request.PageSize)
                .AsNoTracking()
                .ToListAsync();

            return new PagingResult<StoredProcedureEntity>(request.PageIndex, request.PageSize, total, items);

        }

        public async Task<IList<StoredProcedureParamEntity>> GetProcedureParamAsync([NotNull] IDbContextProvider contextProvider, string name)
        {
            // Arguments come back in POSITION order, with the numeric length converted to text. A
            // name with no rows yields an empty list.
            return await contextProvider.Context.Set<InfoSchemaUserArgument>()
                .Where(c => c.Name == name)
                .OrderBy(c => c.Seq)
                .Select(c => new StoredProcedureParamEntity
                {
                    Name = c.ParameterName,
                    Type = c.Type,
                    Length = c.Length.ToString(),
                    Seq = c.Seq,
                }).AsNoTracking().ToListAsync();
        }

        public async Task<List<DataFieldEntity>> GetTableSchemaAsync(IDbContextProvider contextProvider, string name)
        {
            // No ordering is applied, so Seq (COLUMN_ID) is what tells callers the column order.
            // An unknown table name yields an empty list.
            return await contextProvider.Context.Set<InfoSchemaUserColumn>()
                .Where(c => c.TableName == name)
                .Select(c => new DataFieldEntity
                {
                    Column = c.ColumnName,
                    Seq = c.Seq
                }).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// The table name is matched exactly. The AnyAsync task is returned directly rather than
        /// awaited.
        /// </summary>
        public Task<bool> HasTableAsync(IDbContextProvider contextProvider, string name)
        {
            return contextProvider.Context.Set<InfoSchemaUserTable>()
                .AnyAsync(e => e.Name == name);
        }

        public Task<bool> HasViewAsync([NotNull] IDbContextProvider contextProvider, string name)
        {
            return contextProvider.Context.Set<InfoSchemaUserView>().AnyAsync(e => e.Name == name);
        }

    }
}
