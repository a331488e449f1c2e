/*
 * Asynchronously returns a template by id, or adds one built from a list of data sheets.
 */
using Renvevio.DomainModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface ITemplateCache
    {
        Task<ITemplate> GetTemplateAsync(int id);
        Task<ITemplate> AddTemplateAsync(IList<DataSheetEntity> sheets);
    }
}
