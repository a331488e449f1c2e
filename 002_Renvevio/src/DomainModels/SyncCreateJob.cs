/*
 * Rebuilds the scheduled sync jobs from database registrations when the current connection is SQL
 * Server. Execute first pauses and removes every job and trigger in the "SyncJob" group, then
 * calls CreateSyncJob. CreateSyncJob reads each registration that is marked Collect and has a
 * non-blank schedule, and registers one cron-triggered SyncJob for each one whose cron expression
 * is valid. Any exception is caught and logged, so the scheduler never sees a failure from this
 * job.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class SyncCreateJob : DisposeJob
    {
        public const string GroupName = "SyncCreateJob";
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public SyncCreateJob(ILogger<IJob> logger,
            IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            ILogger logger = null;
            try
            {
                var serviceProvider = _provider;
                logger = _logger;
                var currentDbConnection = serviceProvider.GetService<ICurrentDbConnection>();
                // Other provider types return at this point, before the clear step, so any
                // existing "SyncJob" jobs stay scheduled.
                if (currentDbConnection.Type != (int)DatabaseProviderType.SqlServer)
                    return;
                //清空以前的sync -job
                await ClearJobTrigger(context.Scheduler, "SyncJob");
                //创建新的sync -job
                await CreateSyncJob(context, serviceProvider, logger);
            }
            catch (Exception e)
            {
                logger?.LogWarning(e, "Execute create sync job error");
            }
        }

        /// <summary>
        /// 创建sync cron
        /// </summary>
        /// <param name="context"></param>
        /// <param name="serviceProvider"></param>
        /// <param name="logger"></param>
        private async Task CreateSyncJob(IJobExecutionContext context,
            IServiceProvider serviceProvider, ILogger logger)
        {
            // An exception while handling one registration leaves the loop, so the registrations
            // after it get no job during this run.
            try
            {
                var currentDbConnection = serviceProvider.GetService<ICurrentDbConnection>();
                var dbName = currentDbConnection.Key;
                var dbContext = serviceProvider
                    .GetService<IDbContextProvider>();
                // Rows are loaded without change tracking and in ascending Id order, so jobs are
                // created in Id order.
                var result = await dbContext.Context.Set<LinkServerObjectRegistration>()
                     .AsNoTracking().Where(e => !string.IsNullOrWhiteSpace(e.Schedule) && e.Collect)
                    .OrderBy(e => e.Id).ToListAsync();
                // These keys are read from the group named by GroupName, not from the "SyncJob"
                // group that was cleared earlier.
                var jobKeys = await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(SyncCreateJob.GroupName));
                foreach (var item in result)
                {
                    var cronExpr = item.Schedule;
                    //构建自定义定时任务
                    if (!CronExpression.IsValidExpression(cronExpr))
                    {
                        // An invalid expression only skips this registration and does not stop the
                        // loop.
                        logger?.LogError($"sync job cron expression error {cronExpr} at {dbName},entity id-{item.Id}");
                        continue;
                    }

                    // A registration with Id 7 gets a job only if no key in that group is named
                    // "7". When the group is empty, every valid registration gets a job.
                    if (!jobKeys.Any() || jobKeys.All(e => e.Name != item.Id.ToString()))
                    {
                        // The job and its trigger are both named after the registration Id in
                        // group "SyncJob". The connection Key is stored under "key" in the job
                        // data.
                        var iJobDetail = JobBuilder.Create<SyncJob>().WithIdentity(item.Id.ToString(), "SyncJob").UsingJobData("key", dbName).Build();
                        var iTrigger = TriggerBuilder.Create().WithIdentity(item.Id.ToString(), "SyncJob").ForJob(iJobDetail).StartNow()
                                .WithCronSchedule(cronExpr)
                                 .Build();
                        //添加定时任务到任务总计划中
                        await context.Scheduler.ScheduleJob(iJobDetail, iTrigger);
                        logger?.LogInformation($"create sync trigger cron {item.Schedule} at {dbName}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError("create sync trigger error," + ex.Message);
            }

        }


        /// <summary>
        /// 清空任务
        /// </summary>
        /// <param name="scheduler">任务调度计划</param>
        /// <param name="groupName">任务组名</param>
        private static async Task ClearJobTrigger(IScheduler scheduler, string groupName)
        {
            // Each trigger is paused and unscheduled before its job is deleted, so the group is
            // empty before CreateSyncJob adds new jobs.
            var jobKeys = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupName));
            foreach (var jobKey in jobKeys)
            {
                var triggers = await scheduler.GetTriggersOfJob(jobKey);
                foreach (var trigger in triggers)
                {
                    await scheduler.PauseTrigger(trigger.Key);
                    await scheduler.UnscheduleJob(trigger.Key);
                }

                await scheduler.DeleteJob(jobKey);
            }
        }
    }
}
