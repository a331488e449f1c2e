/*
 * Schedules one-shot WorkflowAutoJob runs for pending automatic workflow tasks, in batches of at
 * most 20. Each run first counts the jobs already in the WorkflowAutoJob group and does nothing
 * more if there are over 20. Otherwise it loads the oldest pending tasks created on or after a
 * stored pivot date, skips those already scheduled, and staggers the new triggers 20 seconds
 * apart. The newest creation date fetched becomes the pivot for the next run. Errors are logged
 * and not rethrown.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;

using System;
using System.Threading.Tasks;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using Renvevio.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Quartz saves JobDataMap changes after each run, so the "p0_pivot" value written at the end
    /// carries over to the next execution.
    /// </summary>
    [PersistJobDataAfterExecution]
    public class WorkflowAutoFactoryJob : DisposeJob
    {
        public const string GroupName = "WorkflowAutoFactoryJob";
        /// <summary>
        /// Used as the backlog limit, the fetch size and the seconds between staggered starts.
        /// </summary>
        const int AutoJobThreshold = 20;
        
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public WorkflowAutoFactoryJob(ILogger<IJob> logger, IServiceProvider serviceProvider)
            : base(serviceProvider)
        {        
            _logger = logger;

            _serviceProvider = serviceProvider;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("Executing job " + "{@jobkey} on instance {@instance} fire at utc {@time}", context.JobDetail.Key, context.FireInstanceId, context.FireTimeUtc);

            try
            {
                var autoJobs = await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(WorkflowAutoJob.GroupName));

                _logger.LogInformation("Exist workflow auto job count {num}, auto threshold count {threshold}", autoJobs.Count, AutoJobThreshold);

                // With 21 existing auto jobs the run does nothing and the pivot stays as it was.
                if (autoJobs.Count <= AutoJobThreshold)
                {
                    var defaultPivotDate = new DateTime(2000, 1, 1);

                    context.MergedJobDataMap.TryGetDateTimeValueFromString("p0_pivot", out var pivotdate);

                    // Any stored pivot earlier than 2000-01-01 is raised to that floor.
                    if (pivotdate < defaultPivotDate)
                        pivotdate = defaultPivotDate;

                    int pending = (int)WorkflowTaskState.Pending;
                    int carbon = (int)WorkflowActivityType.CarbonCopy;

                    var sp = _serviceProvider.GetService<IDbContextProvider>();
                    DbContext dbContext = sp.Context;
                    var tasks = dbContext.Set<WorkFlowTaskEntity>();
                    var activities = dbContext.Set<WorkFlowActivityEntity>();

                    // Joins each task to its activity and keeps pending tasks of automatic
                    // activities that are not carbon copies, oldest first.
                    var newTasks = await tasks.Join(activities, t => t.ActivityId, a => a.Id, (t, a) => new { t, a })
                                         .Where(h => h.t.CreateDate >= pivotdate && h.t.State == pending
                                             && h.a.Auto == true && h.a.DealType != carbon)
                                         .OrderBy(h => h.t.CreateDate).Select(h => h.t).Take(AutoJobThreshold)
                                         .AsNoTracking().ToListAsync();

                    _logger.LogInformation("Fetch {num} pending workflow task with pivotdate {date}", newTasks.Count, pivotdate);

                    // A task is skipped when its Id already names a job in the auto group.
                    var autoNewTasks = newTasks.Where(e => autoJobs.All(j => j.Name != e.Id));
                    var dtStart = DateTime.UtcNow;

                    int autoStep = 1;
                    foreach (var item in autoNewTasks)
                    {
                        IJobDetail job = JobBuilder.Create<WorkflowAutoJob>()
                            .WithIdentity(item.Id, WorkflowAutoJob.GroupName)
                            .Build();

                        // Each trigger fires once; the k-th task starts k*20 seconds after
                        // dtStart, so the third starts at 60 seconds.
                        ITrigger trigger = TriggerBuilder.Create()
                            .WithIdentity(item.Id, WorkflowAutoJob.GroupName)
                            .StartAt(dtStart.AddSeconds(autoStep * AutoJobThreshold))
                            .WithSimpleSchedule(s => s.WithRepeatCount(0))
                            .Build();

                        // Tell quartz to schedule the job using our trigger
                        await context.Scheduler.ScheduleJob(job, trigger);

                        autoStep++;
                    }

                    // Because the query uses >=, tasks at the pivot are fetched again next run and
                    // the job-name check drops them. An empty fetch resets the pivot to
                    // 2000-01-01.
                    pivotdate = newTasks.Any() ? newTasks.Select(e => e.CreateDate).Max() : defaultPivotDate;

                    // Written to the job's own map, not the merged one, so the value persists.
                    context.JobDetail.JobDataMap.Put("p0_pivot", pivotdate.ToString());
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Execute error of job {@jobkey} on instance {@instance}");
            }

            _logger.LogInformation("Executed job " + "{@jobkey} on instance {@instance} ", context.JobDetail.Key, context.FireInstanceId);
        }
    }
}
