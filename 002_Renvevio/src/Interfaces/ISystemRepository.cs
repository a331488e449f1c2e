/*
 * Reads a paged list of log entries and deletes logs, both driven by the same paging request type.
 */
using Renvevio.DomainModels;
using Renvevio.Request;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface ISystemRepository :IRepositoryBase
    {
        Task<PagingResult<LogEntity>> GetLogListAsync(LogPagingRequest request);
        Task DeleteLog(LogPagingRequest request);
    }
}
