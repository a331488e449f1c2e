/*
 * Declares lookup and reference checks for DataFieldEntity, and management of
 * TemplateFieldSpecEntity settings: fetch, upsert and delete by predicate, condition lists, and
 * Excel formula updates. It also declares the parse, compress, decompress, reverse and format
 * steps for those settings.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IDataFieldRepository : IRepositoryBase
    {
        #region Field

        Task<DataFieldEntity> GetDataFieldById(int id);

        Task<string> CheckDataFieldReference(DataFieldEntity field);

        #endregion





        #region Field Settings

        Task<TemplateFieldSpecEntity> GetFieldSpecificationAsync(Expression<System.Func<TemplateFieldSpecEntity, bool>> predicate);

        Task UpsertFieldSpecificationAsync(TemplateFieldSpecEntity entity);

        Task DeleteFieldSpecificationAsync(int id, Expression<System.Func<TemplateFieldSpecEntity, bool>> predicate);

        Task<IList<DataFieldConditionEntity>> GetFieldConditionList(int id);

        Task UpdateFieldExcelFormulaAsync(DataFieldEntity entity);

        Task<string> ParseEntityAsync(TemplateFieldSpecEntity entity);

        Task CompressEntityAsync(TemplateFieldSpecEntity entity);

        /// <summary>
        /// Unlike the condition variant, decompression here takes no part argument.
        /// </summary>
        Task DecompressEntityAsync(TemplateFieldSpecEntity entity);

        Task ReverseFieldSpecEntityAsync(TemplateFieldSpecEntity entity, IExpressionTreeReverseTranslator translator);

        void FormatEntityOutput(TemplateFieldSpecEntity entity);

        /// <summary>
        /// The spec check receives an IDataSpecRepository from the caller rather than holding one.
        /// </summary>
        Task<string> CheckFieldSpecAstCommandAsync(TemplateFieldSpecEntity entity, IDataSpecRepository dataSpecRepository);

        #endregion

    }
}
