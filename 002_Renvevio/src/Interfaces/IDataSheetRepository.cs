/*
 * Declares DataSheetEntity lookup by id, a reference check returning a string, fake-template
 * deletion and sheet updates.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IDataSheetRepository : IRepositoryBase
    {
        #region DataSheet 

        Task<DataSheetEntity> GetDataSheetById(int id);

        Task<string> CheckSheetReference(DataSheetEntity entity);

        Task DeleteFakeTemplate(DataSheetEntity entity);

        Task UpdateDataSheet(DataSheetEntity entity);

        #endregion
    }
}
