/*
 * Runs one cron job entity: finds its first active node by sequence, then either records a start
 * log and the Executing state or sets Completed when no node is active. It saves these changes and
 * hands the node to the repository to create the next job.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Localization;

namespace Renvevio.DomainModels
{
    public class CronJobHeadJob : DisposeJob
    {
        public CronJobHeadJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        /// <summary>
        /// Group under which CronJobCreateJob registers these jobs and which it clears on each run.
        /// </summary>
        public const string GroupName = "CronJobHeadJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public override async Task Execute(IJobExecutionContext context)
        {
            var logger = _logger;
            // The id comes from the job data CronJobCreateJob sets; a negative value ends the run
            // before the repository is used.
            var id = context.JobDetail.JobDataMap.GetInt("id");
            if (id < 0)
                return;

            try
            {
                var provider = _provider;
                var repository = provider.GetService<ICronJobRepository>();
                var scheduler = provider.GetService<ICurrentScheduler>().SolutionInstance;
                var localizer = provider.GetService<IStringLocalizer>();

                var entity = await repository.GetCronJobEntityAsync(id, false);
                if (entity == null)
                    return;

                // Nodes are ordered by Seq and the first with State set is chosen; null means no
                // node is active.
                var job = entity.Nodes.OrderBy(e => e.Seq).FirstOrDefault(e => e.State);
                if (job == null)
                    await repository.UpdateExecutionStateAsync(entity.Id, CronJobExecutionState.Completed);
                else
                {
                    var log = new CronJobLogEntity
                    {
                        Owner = entity.Id,
                        LogDateTime = DateTime.Now,
                        Description = localizer.GetRawString(MessageId.ExecuteJobStart)
                    };
                    await repository.AddLogAsync(log);
                    await repository.UpdateExecutionStateAsync(entity.Id, CronJobExecutionState.Executing);
                }

                await repository.SaveAsync();

                // Runs after the save and receives job even when it is null.
                await repository.CreateNextJob(scheduler, entity, job);
            }
            catch (Exception error)
            {
                // Errors are logged with the entity id and not rethrown.
                logger.LogError(error, $"create head job error for entity-{id}");
            }
        }
    }
}
