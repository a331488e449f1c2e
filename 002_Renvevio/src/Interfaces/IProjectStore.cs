/*
 * Persists the Solution list with a synchronous read and whole-list save, plus async add, remove,
 * update and move of a single Solution.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.Options;

namespace Renvevio.Interfaces
{
    public interface IProjectStore
    {
        IList<Solution> GetSolutions();

        void SaveSolutions(IList<Solution> solutions);

        Task AddAsync(Solution solution);

        Task RemoveAsync(Solution solution);

        Task UpdateAsync(Solution solution);
        Task MoveAsync(Solution solution);
    }
}
