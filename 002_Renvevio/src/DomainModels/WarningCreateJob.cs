/*
 * Reads every active warning row that has a cron expression and schedules a WarningJob for each
 * one that has no job yet in the WarningJob group. The job and its cron trigger are both named by
 * the row's Id. The existing job keys are fetched once before the loop, so an already scheduled
 * row is skipped rather than rescheduled. The current connection's Key goes into the job data
 * under "key". Any exception is logged as a warning and does not propagate from Execute.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class WarningCreateJob : DisposeJob
    {
        private readonly ILogger _logger;

        private readonly IServiceProvider _provider;

        public WarningCreateJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;

            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {

            ILogger logger = null;

            try
            {
                var provider = _provider;

                logger = _logger;

                var connection = provider.GetService<ICurrentDbConnection>();

                // Only Id and CronExpression are projected. A row qualifies only with State true
                // and a non-empty expression.
                var activeWarnings = await provider.GetService<IDbContextProvider>().Context.Set<WarningEntity>().Where(e => e.State == true && !string.IsNullOrEmpty(e.CronExpression)).Select(e => new WarningEntity
                {
                    Id = e.Id,
                    CronExpression = e.CronExpression
                }).ToListAsync();

                if (!activeWarnings.Any())
                {
                    logger?.LogInformation("Warning create job exited with 0 active warnings");
                    return;
                }

                var jobkeys = await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(WarningJob.GroupName));

                foreach (var entity in activeWarnings)
                {
                    // Job names are the entity Id as a string, so Id 42 matches an existing key
                    // named "42" in this group.
                    if (!jobkeys.Any(e => e.Name.Equals(entity.Id.ToString())))
                    {
                        // An invalid expression is logged and skipped here. Otherwise building the
                        // cron trigger would throw into the outer catch and end the loop for all
                        // remaining warnings.
                        if (!CronExpression.IsValidExpression(entity.CronExpression))
                        {
                            logger?.LogInformation($@"Warning job create failed with cron expression not valid, entity.Id={entity.Id}, expression={entity.CronExpression}");
                            continue;
                        }
                        var job = JobBuilder.Create<WarningJob>().WithIdentity(entity.Id.ToString(), WarningJob.GroupName).UsingJobData("key", connection.Key).Build();

                        var trigger = TriggerBuilder.Create().WithIdentity(entity.Id.ToString(), WarningJob.GroupName).WithCronSchedule(entity.CronExpression).Build();

                        await context.Scheduler.ScheduleJob(job, trigger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Execute warning create job error");
            }
        }
    }
}
