/*
 * Schedules a cron-triggered ApiCallJob for each API call entity that is active, set for automatic
 * collection and has a cron expression, unless the scheduler already holds one for it. It finds
 * existing jobs by listing the job keys in the "ApiCallJob" group and matching their names against
 * entity ids, so running it again skips entities that were scheduled earlier. Each new job stores
 * the entity id under the "id" data key, and ApiCallJob reads it back when it fires. Exceptions
 * are logged as warnings and not rethrown.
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
    public class ApiCallCreateJob : DisposeJob
    {
        public const string GroupName = "ApiCallCreateJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        public ApiCallCreateJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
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

                var apiCalls = await serviceProvider.GetService<IDbContextProvider>()
                                                    .Context.Set<ApiCallEntity>()
                                                    .Where(e => e.State == true && e.AutoCollection && !string.IsNullOrEmpty(e.CronExpression))
                                                    .ToListAsync();

                if (!apiCalls.Any())
                {
                    logger?.LogInformation("api create job exited with 0 active apicalls");
                    return;
                }

                var jobkeys = await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("ApiCallJob"));

                foreach (var entity in apiCalls)
                {
                    // Job names are the entity id as text, so a match means the entity is already
                    // scheduled. Its existing trigger is kept even if the entity's cron expression
                    // has since changed.
                    if (jobkeys.Any(e => e.Name.Equals(entity.Id.ToString())))
                    {
                        continue;
                    }
                    // An invalid expression is logged and skipped, so one bad row does not stop
                    // scheduling for the entities after it.
                    if (!CronExpression.IsValidExpression(entity.CronExpression))
                    {
                        logger?.LogInformation($"api job create failed with cron expression not valid, entity.Id={entity.Id}, expression={entity.CronExpression}");
                        continue;
                    }
                    var jobDetail = JobBuilder.Create<ApiCallJob>()
                        .WithIdentity(entity.Id.ToString(), "ApiCallJob")
                        .UsingJobData("id", entity.Id.ToString())
                        .Build();

                    var trigger = TriggerBuilder.Create()
                        .WithIdentity(entity.Id.ToString(), "ApiCallJob")
                        .WithCronSchedule(entity.CronExpression)
                        .Build();

                    await context.Scheduler.ScheduleJob(jobDetail, trigger);
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Execute api create job error");
            }
        }
    }
}
