/*
 * Declares login operations over IRepositoryBase: profile lookup by user id, token updates and
 * workflow trace records.
 */
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ILoginService:IRepositoryBase
    {
        Task<object> GetProfileAsync(int uid);
        Task UpdateUserTokenAsync(IdentityUserTokenEntity entity);
        Task AddWorkFlowTrace(FlowRecordData data);

    }
}
