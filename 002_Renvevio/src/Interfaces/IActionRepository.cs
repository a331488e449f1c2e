/*
 * Async repository over TemplateActionEntity. It looks up an action by predicate, untracked unless
 * tracking is true, and offers add, delete and full update. Separate UpdateTemplateActionSeqAsync
 * and UpdateTemplateActionStateAsync calls exist, the latter taking only an id and a state.
 * GetTemplateActionParamAsync returns an object for an action given a list of data sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IActionRepository : IRepositoryBase
    {
        Task<TemplateActionEntity> GetTemplateActionAsync(Expression<Func<TemplateActionEntity, bool>> predicate, bool tracking = false);

        Task AddTemplateActionAsync(TemplateActionEntity entity);

        Task DeleteTemplateActionAsync(TemplateActionEntity entity);

        Task UpdateTemplateActionAsync(TemplateActionEntity entity);

        Task UpdateTemplateActionSeqAsync(TemplateActionEntity entity);

        Task UpdateTemplateActionStateAsync(int id, int state);
      
        Task<object> GetTemplateActionParamAsync(TemplateActionEntity entity, System.Collections.Generic.IList<DataSheetEntity> dataSheets);
    }
}
