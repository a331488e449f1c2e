using Microsoft.Extensions.DependencyInjection;

using Quartz;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Gives the Quartz scheduler of the current solution.
    /// </summary>
    public interface ICurrentScheduler
    {
        /// <summary>
        /// Get the scheduler instance related to the solution.
        /// </summary>
        IScheduler SolutionInstance { get; }

        /// <summary>
        /// Frees the scheduler instance held for the solution.
        /// </summary>
        void Release();
    }
}
