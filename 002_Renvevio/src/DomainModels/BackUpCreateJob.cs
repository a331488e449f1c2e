/*
 * Reads the setting row with id 20000 and deserializes its JSON value into a BackUpObject. When
 * that object's State is true, it schedules a BackUpJob that repeats every Interval hours from
 * StartTime. The job and its trigger are both named after the setting id in the "BackUpJob" group,
 * and the job carries the current connection's Key under "key". A missing row or an inactive
 * setting ends the pass with an information log. Any exception is logged as a warning and not
 * rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class BackUpCreateJob : DisposeJob
    {
        public const string GroupName = "BackUpCreateJob";
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        public BackUpCreateJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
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
                var connection = serviceProvider.GetService<ICurrentDbConnection>();

                var backup = await serviceProvider.GetService<IDbContextProvider>()
                                                    .Context.Set<SettingEntity>()
                                                    .AsNoTracking()
                                                    .Where(e => e.Id == 20000).FirstOrDefaultAsync();

                if (backup == null)
                {
                    logger?.LogInformation("no backup create job");
                    return;
                }
                var jobject = JsonConvert.DeserializeObject<BackUpObject>(backup.Value);
                if (!jobject.State)
                {
                    logger?.LogInformation("No backup job is not active");
                    return;
                }

                var jobdetail = JobBuilder.Create<BackUpJob>()
                   .WithIdentity(backup.Id.ToString(), "BackUpJob")
                   .UsingJobData("key", connection.Key)
                   .Build();

                var trigger = TriggerBuilder.Create()
                    .WithIdentity(backup.Id.ToString(), "BackUpJob")
                    .WithSimpleSchedule(s => s.WithIntervalInHours(jobject.Interval).RepeatForever())
                    .StartAt(new DateTimeOffset(jobject.StartTime))
                    .Build();

                await context.Scheduler.ScheduleJob(jobdetail, trigger);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Execute backup create job error");
            }
        }
    }
}
