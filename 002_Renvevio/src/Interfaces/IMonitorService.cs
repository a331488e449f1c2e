/*
 * Declares monitoring over IRepositoryBase: a paged list of login token entities, and deletion of
 * a list of them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IMonitorService:IRepositoryBase
    {
        Task<PagingResult<IdentityUserTokenEntity>> GetLoginUserAsync(MonitorPagingRequest request);
        Task DeleteLoginUsers(IList<IdentityUserTokenEntity> list);
    }
}
