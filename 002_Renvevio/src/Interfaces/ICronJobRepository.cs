/*
 * Declares persistence for CronJobEntity records and their logs: paged listing, lookup by id, add,
 * update, delete, and sequence and state patches. It also covers execution-state updates and
 * creating a next job on a Quartz IScheduler from a job and one of its nodes.
 */
using Renvevio.DomainModels;

using System.Threading.Tasks;

using Renvevio.Request;

namespace Renvevio.Interfaces
{

    public interface ICronJobRepository : IRepositoryBase
    {
        #region  Cron

        Task<PagingResult<CronJobEntity>> GetCronJobListAsync(CronJobPagingRequest request);

        Task<CronJobEntity> GetCronJobEntityAsync(int id, bool tracking = false);

        Task AddCronJobAsync(CronJobEntity entity);

        Task DeleteCronJobAsync(CronJobEntity entity);

        Task UpdateCronJobAsync(CronJobEntity entity);

        Task UpdateCronJobSeqAsync(CronJobEntity entity);

        Task PatchCronJobAsync(int id, int state);

        Task UpdateExecutionStateAsync(int id, int state);

        Task CreateNextJob(Quartz.IScheduler scheduler, CronJobEntity entity, CronJobNodeEntity node);

        // Log

        Task AddLogAsync(CronJobLogEntity entity);

        /// <summary>
        /// Log listing combines an expression predicate on log entries with the same paging request
        /// type used for jobs.
        /// </summary>
        Task<PagingResult<CronJobLogEntity>> GetCronJobLogListAsync(System.Linq.Expressions.Expression<System.Func<CronJobLogEntity, bool>> logPredicate, CronJobPagingRequest request);

        Task DeleteLog(int id, LogPagingRequest request);

        #endregion
    }
}
