/*
 * Pages through LargeFileEntity records and adds one; CreateEmptyRecords takes a count n and a uid
 * and returns a list of ints.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface ILargeFileRepository : IRepositoryBase
    {
        Task<PagingResult<LargeFileEntity>> GetLargeFileList(LargeFilePagingRequest request);
        Task AddLargeFile(LargeFileEntity entity);

        Task<IList<int>> CreateEmptyRecords(int n, int uid);
    }
}
