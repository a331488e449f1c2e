/*
 * Declares awaitable storage operations for small file entities: add, lookup, update and delete, a
 * paged list query, a predicate-filtered fetch and a batch update over a list.
 */
using Renvevio.DomainModels;
using Renvevio.Request;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface ISmallFileRepository : IRepositoryBase
    {

        Task AddSmallFile(SmallFileEntity entity);
        Task<SmallFileEntity> GetSmallFileById(int id);
        /// <summary>
        /// This lookup overload takes the paging request type in place of an int id.
        /// </summary>
        Task<SmallFileEntity> GetSmallFileById(SmallFilePagingRequest request);
        Task UpdateSmallFile(SmallFileEntity entity);
        Task DeleteSmallFile(SmallFileEntity entity);

        Task<PagingResult<SmallFileEntity>> GetSmallFileList(SmallFilePagingRequest request);
        Task<System.Collections.Generic.IList<SmallFileEntity>> GetWorkingSetting(System.Linq.Expressions.Expression<System.Func<SmallFileEntity, bool>> predicate);
        Task UpdateWorkSettings(System.Collections.Generic.List<SmallFileEntity> entity);
    }
}
