/*
 * Declares handling of DataFieldConditionEntity records: parsing to a string, reverse translation,
 * output formatting, and compression and decompression. It also covers lookup by id, add, update,
 * delete, sequence update, and a command check against a UserContext.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IDataFieldConditionRepository : IRepositoryBase
    {

        #region Field Condition

        Task<string> ParseEntityAsync(DataFieldConditionEntity entity);

        Task ReverseEntityAsync(DataFieldConditionEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(DataFieldConditionEntity entity);

        Task CompressEntityAsync(DataFieldConditionEntity entity);

        /// <summary>
        /// Decompression takes an integer part, unlike compression, which takes only the entity.
        /// </summary>
        Task DecompressEntityAsync(DataFieldConditionEntity entity, int part);

        Task<DataFieldConditionEntity> GetFieldCondition(int id);

        Task AddFieldCondition(DataFieldConditionEntity entity);

        Task DeleteFieldCondition(DataFieldConditionEntity entity);

        Task UpdateFieldCondition(DataFieldConditionEntity entity);

        Task UpdateFieldConditionSeq(DataFieldConditionEntity entity);

        Task<string> CheckFieldConditionCommand(DataFieldConditionEntity entity, UserContext profile);

        #endregion

    }

}
