/*
 * Declares storage and processing of query formula entities over IRepositoryBase. It covers paged
 * and single lookups, add, update and delete, and sequence and state changes. It also checks,
 * parses, reverse-translates, compresses and decompresses an entity, and runs it to produce
 * DataTable output for a user context.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IQueryFormulaRepository : IRepositoryBase
    {
        Task<PagingResult<QueryFormulaEntity>> GetQueryFormulaListAsync(Expression<Func<QueryFormulaEntity, bool>> predicate, FormulaPagingRequest request);

        Task<QueryFormulaEntity> GetQueryFormulaEntityAsync(int id, bool tracking = false);

        Task SynchronizeUpdateEntityAsync(QueryFormulaEntity entity);

        Task AddQueryFormula(QueryFormulaEntity entity);

        Task DeleteQueryFormula(QueryFormulaEntity entity);

        Task UpdateQueryFormula(QueryFormulaEntity entity);

        Task UpdateQueryFormulaSeq(QueryFormulaEntity entity);

        Task PatchQueryFormulaAsync(int id, int state);

        /// <summary>
        /// The tuple puts the string first and the DataTable second, the reverse of
        /// GetQueryFormulaEntityAstOutputAsync.
        /// </summary>
        Task<Tuple<string, DataTable>> CheckQueryFormulaExpression(QueryFormulaEntity entity,UserContext profile);

        Task<string> ParseQueryFormulaEntityAsync(QueryFormulaEntity entity);

        Task ReverseQueryFormulaEntityAsync(QueryFormulaEntity entity, IExpressionTreeReverseTranslator translator);


        Task CompressEntityAsync(QueryFormulaEntity entity);
        /// <summary>
        /// The only member declared here that is synchronous.
        /// </summary>
        void FormatEntityOutput(QueryFormulaEntity entity);

        /// <summary>
        /// Unlike CompressEntityAsync, this takes an int part chosen by the caller.
        /// </summary>
        Task DecompressEntityAsync(QueryFormulaEntity entity, int part);

        Task<string> CheckQueryFormulaTypeMapping(QueryFormulaEntity entity,DataTable dataTable);

        Task<Tuple<DataTable, string>> GetQueryFormulaEntityAstOutputAsync(QueryFormulaEntity entity, UserContext profile, JObject param);
    }
}
