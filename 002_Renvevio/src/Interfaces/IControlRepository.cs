/*
 * Declares persistence and script handling for ControlEntity: lookup by id, add, update, delete,
 * and sequence and state patches. It also covers parsing, checking, compressing, decompressing,
 * invoking and reverse translation of the entity's script content.
 */
using System.Threading.Tasks;
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IControlRepository : IRepositoryBase
    {
        /// <summary>
        /// The tracking argument is false when the caller omits it.
        /// </summary>
        Task<ControlEntity> GetControlEntityAsync(int id, bool tracking = false);

        Task AddControl(ControlEntity entity);

        Task DeleteControl(ControlEntity entity);

        Task UpdateControl(ControlEntity entity);

        Task UpdateControlSeq(ControlEntity entity, Expression<Func<ControlEntity, bool>> predicate);

        Task PatchControl(ControlEntity entity);

        // Virtual Script Operation

        Task<string> ParseControlEntityAsync(ControlEntity entity);

        Task<string> CheckControlEntityAstCommandAsync(ControlEntity entity, UserContext profile);

        Task CompressControlEntityAsync(ControlEntity entity);

        Task DecompressControlEntityAsync(ControlEntity entity, int part);

        /// <summary>
        /// The two invocation overloads share a predicate and an id; the first takes the caller's
        /// UserContext, the second a JObject data set, and both return a string.
        /// </summary>
        Task<string> InvokeControlEntityAstAsync(Expression<Func<ControlEntity, bool>> controlExpression, int id, UserContext profile);

        Task<string> InvokeControlEntityAstAsync(Expression<Func<ControlEntity, bool>> predicate, int id, JObject dataSet);

        /// <summary>
        /// Receives an integer collection with the predicate and a UserContext, and returns an
        /// integer collection.
        /// </summary>
        Task<ICollection<int>> UnionControlEntityAstAsync(Expression<Func<ControlEntity, bool>> predicate, ICollection<int> collection, UserContext profile);

        Task ReverseUpdateEntityAsync(ControlEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(ControlEntity entity);

        /// <summary>
        /// Patches by id and integer state, unlike PatchControl, which takes the whole entity.
        /// </summary>
        Task PatchControlAsync(int id, int state);

    }

}
