/*
 * Rebuilds Quartz scheduling from the database. Every job in the "CronJobHeadJob" group is
 * removed, active CronJobEntity rows are marked Completed and reloaded, and each of their trigger
 * rows becomes a CronJobHeadJob with a cron trigger. Clearing and the duplicate check use the
 * scheduler running this job, but new jobs go to SolutionInstance. Any exception ends the run and
 * is only logged.
 */
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Plus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class CronJobCreateJob : DisposeJob
    {
        public CronJobCreateJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public const string GroupName = "CronJobCreateJob";

        private readonly ILogger _logger;
        /// <summary>
        /// Services are resolved from this provider on each run rather than held as fields.
        /// </summary>
        private readonly IServiceProvider _provider;

        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var context2 = _provider.GetService<IDbContextProvider>().Context;
                var scheduler = _provider.GetService<ICurrentScheduler>().SolutionInstance;

                await ClearJobTrigger(context.Scheduler, "CronJobHeadJob");
                // This bulk update runs as one database statement before the reload, so the list
                // on the next line already reads Completed.
                await context2.Set<CronJobEntity>().Where(e => e.State).UpdateAsync(e => new CronJobEntity { ExecutionState = CronJobExecutionState.Completed });
                var jobList = await context2.Set<CronJobEntity>().AsNoTracking().Where(e => e.State).ToListAsync();

                foreach (var job in jobList)
                {
                    // For recurring tasks only triggers whose start time has already passed are
                    // registered; later ones are picked up by a later run. One-time tasks load all.
                    var triggerlist = await context2.Set<CronJobTriggerEntity>().AsNoTracking().Where(e => e.Owner == job.Id && (job.Type == (int)CronJobType.Onetime || e.StartTime <= DateTime.Now)).ToListAsync();
                    foreach (var item in triggerlist)
                    {
                        if (job.Type == (int)CronJobType.Onetime)
                        {
                            // A one-time task is skipped when its start time is earlier than ten
                            // seconds from now.
                            if (item.StartTime < DateTime.Now.AddSeconds(10))
                            {
                                _logger.LogInformation($"cron job -{job.Id} has expired");
                                continue;
                            }
                        }
                        // Only keys in this class's own group are compared. An empty group lets
                        // every trigger through, and a key named after the trigger row's Id skips
                        // it.
                        var jobKeys = await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(GroupName));
                        if (jobKeys.Any())
                        {
                            var any = jobKeys.All(e => e.Name != item.Id.ToString());
                            if (!any)
                                continue;
                        }

                        // The job and its trigger both take the trigger row's Id as their name. A
                        // task with two trigger rows therefore yields two jobs that carry the same
                        // "id" data.
                        var jobDetail = JobBuilder.Create<CronJobHeadJob>().WithIdentity(item.Id.ToString(), CronJobHeadJob.GroupName)
                            .UsingJobData("id", job.Id)
                            .Build();
                        // A CronExpression that Quartz cannot parse throws here. The catch below
                        // logs it, and the tasks left in the loop are not scheduled.
                        var tigger = TriggerBuilder.Create().WithIdentity(item.Id.ToString(), CronJobHeadJob.GroupName).WithCronSchedule(item.CronExpression).Build();
                        await scheduler.ScheduleJob(jobDetail, tigger);
                    }
                }
            }
            catch (Exception error)
            {
                // The error is not rethrown, so Quartz treats the run as finished.
                _logger.LogError(error, "create cron job error");
            }
        }

        /// <summary>
        /// Empties a group: each trigger of each job is paused and unscheduled, then the job itself
        /// is deleted. A group with no jobs does nothing.
        /// </summary>
        private static async Task ClearJobTrigger(IScheduler scheduler, string groupName)
        {
            var keys = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupName));
            foreach (var item in keys)
            {
                var triggers = await scheduler.GetTriggersOfJob(item);
                foreach (var tgr in triggers)
                {
                    await scheduler.PauseTrigger(tgr.Key);
                    await scheduler.UnscheduleJob(tgr.Key);
                }

                await scheduler.DeleteJob(item);
            }
        }
    }
}
