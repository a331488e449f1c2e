/*
 * Starts and stops a Quartz scheduler for each project whose State equals ProjectState.Active,
 * running as a hosted background service. On startup, ExecuteAsync waits for the scope-factory
 * guard. Then, for each active project, it opens a DI scope, puts that project's Key on the
 * current database connection and takes the scope's scheduler. Before the scheduler starts, stored
 * trigger and job-detail rows with other scheduler names are deleted through SQL built from the EF
 * Core model. After it starts, a fixed set of jobs is scheduled unless they already exist.
 * StopAsync walks the same projects and shuts each running scheduler down.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvevio.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using Renvevio;
using Renvevio.Interfaces;
using DomainModels = Renvevio.DomainModels;

namespace WebApplication.Services
{
    /// <summary>
    /// ExecuteAsync does all its work up front and then returns; the started Quartz schedulers keep
    /// running on their own threads until StopAsync shuts them down.
    /// </summary>
    public class BackgroundSchedulerService : BackgroundService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Enumerated with LINQ. Each item supplies a State, compared with ProjectState.Active cast
        /// to int, and the Key that is copied onto the scope's connection.
        /// </summary>
        private readonly IProjectManager _solutionProvider;
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Its StartupTask gates ExecuteAsync, so no scheduler is started before that task
        /// completes.
        /// </summary>
        private readonly IServiceScopeFactoryGuard _scopeFactoryGuard;

        public BackgroundSchedulerService(ILogger<BackgroundSchedulerService> logger, IProjectManager solutionProvider, IServiceScopeFactory scopeFactory, IServiceScopeFactoryGuard scopeFactoryGuard)
        {
            _logger = logger;
            _solutionProvider = solutionProvider;
            _scopeFactory = scopeFactory;
            _scopeFactoryGuard = scopeFactoryGuard;
        }

        /// <summary>
        /// Shuts down every active project's scheduler before the base class cancels ExecuteAsync.
        /// Exceptions are logged as a warning and not rethrown.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                foreach (var item in _solutionProvider.Where(e => e.State == (int)DomainModels.ProjectState.Active))
                {
                    // A fresh scope per project keeps one project's scoped connection key and
                    // scheduler apart from the next. Disposing it at the end of each iteration
                    // releases them.
                    using var scope = _scopeFactory.CreateScope();
                    var renvevio = scope.ServiceProvider.GetService<ICurrentDbConnection>();
                    // Set before ICurrentScheduler is resolved, so any scoped service that reads
                    // the key afterwards sees this project's value.
                    renvevio.Key = item.Key;
                    var scheduler = scope.ServiceProvider.GetService<ICurrentScheduler>().SolutionInstance;
                    // Only a scheduler that has started and is not already shut down is stopped. A
                    // null, never-started or already shut-down scheduler is skipped.
                    if (scheduler != null && !scheduler.IsShutdown && scheduler.IsStarted)
                    {
                        await scheduler.Shutdown(cancellationToken);
                    }
                }
                // The base implementation signals the stopping token and waits for ExecuteAsync to
                // finish.
                await base.StopAsync(cancellationToken);
                _logger?.LogInformation($"{GetType()} stoped success");
            }
            catch (System.Exception exception)
            {
                _logger?.LogWarning(exception, $"Stop {GetType()} failed with exception");
            }
        }

        /// <summary>
        /// Exceptions are caught and logged instead of escaping the background task, so a startup
        /// failure shows up as a warning.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                await _scopeFactoryGuard.StartupTask;
                await StartSchedulers(stoppingToken);
            }
            catch (System.Exception exception)
            {
                _logger?.LogWarning(exception, $"Execute {GetType()} run into exception");
            }
        }

        private async Task StartSchedulers(CancellationToken cancellationToken)
        {
            // Projects are handled one after another. An exception from one ends the loop for the
            // ones after it, since it propagates to ExecuteAsync.
            foreach (var item in _solutionProvider.Where(e => e.State == (int)DomainModels.ProjectState.Active))
            {
                using var scope = _scopeFactory.CreateScope();
                var renvevio = scope.ServiceProvider.GetService<ICurrentDbConnection>();
                renvevio.Key = item.Key;
                var currentScheduler = scope.ServiceProvider.GetService<ICurrentScheduler>();
                var scheduler = currentScheduler.SolutionInstance;
                if (scheduler == null)
                {
                    // A project without a scheduler gets neither cleanup nor jobs.
                    continue;
                }
                var dbContext = scope.ServiceProvider.GetService<IDbContextProvider>().Context;
                // Cleanup runs before Start. By the time the scheduler runs, the two tables hold
                // only rows with this scheduler's name, plus any rows the cleanup failed to
                // remove.
                await TryCleanSolutionJobs(dbContext, scheduler);
                if (scheduler != null && !scheduler.IsStarted)
                {
                    await scheduler.Start(cancellationToken).ConfigureAwait(false);
                }
                // Jobs are added after Start. Each is scheduled only if its key is missing, so
                // running this on every startup adds no duplicates.
                await TryStartSolutionJobs(scheduler);
            }
        }


        /// <summary>
        /// Deletes from the QuartzTrigger and QuartzJobDetail tables every row whose SchedName
        /// column differs from scheduler.SchedulerName. Table and column names come from the EF
        /// Core model, so they follow the entity mapping. Any exception is caught and dropped, so
        /// startup goes on to start the scheduler.
        /// </summary>
        private async Task TryCleanSolutionJobs(DbContext dbContext, IScheduler scheduler)
        {
            StringBuilder builder = new StringBuilder(256);
            var helper = dbContext.GetService<ISqlGenerationHelper>();
            var conn = dbContext.GetService<IRelationalConnection>();
            var command = conn.DbConnection.CreateCommand();
            var param = command.CreateParameter();
            // One parameter, p0, carries the scheduler name; both DELETE statements on this
            // command reuse it.
            param.ParameterName = "p0";
            param.DbType = System.Data.DbType.String;
            param.Value = scheduler.SchedulerName;
            param.Direction = System.Data.ParameterDirection.Input;
            command.Parameters.Add(param);
            try
            {
                // Opened with CancellationToken.None, so host stopping does not cancel the open.
                // The finally block closes the connection whether or not the deletes succeed.
                await conn.OpenAsync(CancellationToken.None);
                var triggerEntityType = dbContext.Model.FindEntityType(typeof(DomainModels.QuartzTrigger).FullName);
                var triggerProperties = triggerEntityType.GetProperties().ToDictionary(e => e.Name, e => e);
                // For a scheduler named A on a provider whose helper renders p0 as @p0, this
                // builds ' DELETE  FROM <trigger table> WHERE <SchedName column> !=@p0' with @p0 =
                // A. That removes the rows of every other scheduler name.
                builder.Append(" DELETE ")
                    .Append(" FROM ")
                    .Append(triggerEntityType.GetTableName())
                    .Append(" WHERE ")
                    .Append(triggerProperties["SchedName"].GetColumnName())
                    .Append(" !=")
                    .Append(helper.GenerateParameterName(param.ParameterName));
                command.CommandText = builder.ToString();
                command.CommandType = System.Data.CommandType.Text;
                await command.ExecuteNonQueryAsync();
                // Clearing the builder lets the second statement reuse it. The command keeps its
                // parameter and its Text command type for the next execution.
                builder.Clear();
                // Same statement shape, aimed at the job-detail table and run after the trigger
                // rows are gone.
                var jobEntityType = dbContext.Model.FindEntityType(typeof(DomainModels.QuartzJobDetail).FullName);
                var jobProperties = jobEntityType.GetProperties().ToDictionary(e => e.Name, e => e);
                builder.Append(" DELETE ")
                    .Append(" FROM ")
                    .Append(jobEntityType.GetTableName())
                    .Append(" WHERE ")
                    .Append(jobProperties["SchedName"].GetColumnName())
                    .Append(" !=")
                    .Append(helper.GenerateParameterName(param.ParameterName));

                command.CommandText = builder.ToString();
                await command.ExecuteNonQueryAsync();
            }
            catch (System.Exception)
            {

            }
            finally
            {
                await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Schedules eleven jobs, each with a job identity and a trigger identity named 0 in a
        /// group matching the job. CheckExists runs first for each, so a job already in the store
        /// keeps its existing trigger and timing.
        /// </summary>
        private async Task TryStartSolutionJobs(IScheduler current)
        {
            // A single JobKey instance is reused: only its Group changes before each CheckExists,
            // and the name stays 0.
            var jobKey = new JobKey("0", "SendMessageJob");
            IJobDetail job;
            ITrigger trigger;
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.SendMessageJob>().WithIdentity("0", "SendMessageJob").Build();
                // The trigger shares the job's name and group; Quartz keeps trigger keys and job
                // keys as separate identities, so they do not clash. With no StartAt it starts at
                // scheduling time and then repeats every 2 minutes.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .WithSimpleSchedule(s =>
                {
                    s.WithIntervalInMinutes(2).RepeatForever();
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            // Changing only the group turns the key into 0 in LockReportJob for the next existence
            // check.
            jobKey.Group = "LockReportJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.LockReportJob>().WithIdentity("0", "LockReportJob").Build();
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .WithSimpleSchedule(s =>
                {
                    // Every 5 minutes, starting at scheduling time.
                    s.WithIntervalInMinutes(5).RepeatForever();
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "Workflow";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.WorkflowJob>().WithIdentity("0", "Workflow").Build();
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .WithSimpleSchedule(s =>
                {
                    // Every 6 minutes, starting at scheduling time.
                    s.WithIntervalInMinutes(6).RepeatForever();
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "RefreshTokenJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.RefreshTokenJob>().WithIdentity("0", "RefreshTokenJob").Build();
                // Fires immediately, then every 2 hours.
                trigger = TriggerBuilder.Create().WithIdentity("0", "RefreshTokenJob")
                .StartNow()
                .WithSimpleSchedule(s =>
                {
                    s.WithIntervalInHours(2).RepeatForever();
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "CleanSerialLogJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.CleanSerialLogJob>().WithIdentity("0", "CleanSerialLogJob").Build();
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .WithSimpleSchedule(s =>
                {
                    // Once every 24 hours, counted from when it is first scheduled.
                    s.WithIntervalInHours(24).RepeatForever();
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }


            jobKey.Group = "WarningJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.WarningCreateJob>().WithIdentity("0", "WarningJob").Build();
                // A repeat count of 0 makes a one-shot trigger. It fires once, 10 minutes after
                // scheduling (UTC), and is then complete.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group).StartAt(DateTime.UtcNow.AddMinutes(10))
                .WithSimpleSchedule(s =>
                {
                    s.WithRepeatCount(0);
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "SyncCreateJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.SyncCreateJob>().WithIdentity("0", "SyncCreateJob").Build();
                // Same one-shot pattern, fired 15 minutes after scheduling.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group).StartAt(DateTime.UtcNow.AddMinutes(15))
                .WithSimpleSchedule(s =>
                {
                    s.WithRepeatCount(0);
                }).Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }


            jobKey.Group = "BackUpCreateJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.BackUpCreateJob>().WithIdentity("0", "BackUpCreateJob").Build();
                // With no schedule attached, the trigger fires a single time right away.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .StartNow()
                .Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "CronJobCreateJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.CronJobCreateJob>().WithIdentity("0", "CronJobCreateJob").Build();
                // Fires once immediately, like the backup job trigger.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .StartNow()
                .Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "WorkflowAutoFactoryJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.WorkflowAutoFactoryJob>().WithIdentity("0", "WorkflowAutoFactoryJob").Build();
                // Every 7 minutes, starting at scheduling time.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .WithSimpleSchedule(s =>
                {
                    s.WithIntervalInMinutes(7).RepeatForever();
                })
                .Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }

            jobKey.Group = "ApiCallCreateJob";
            if (!await current.CheckExists(jobKey))
            {
                job = JobBuilder.Create<DomainModels.ApiCallCreateJob>().WithIdentity("0", "ApiCallCreateJob").Build();
                // Fires once immediately; after that, nothing in this method reschedules it.
                trigger = TriggerBuilder.Create().WithIdentity("0", jobKey.Group)
                .StartNow()
                .Build();
                await current.ScheduleJob(job, trigger);
                _logger.LogInformation("Schedule new job {@jobkey} with trigger {@triggerkey}", job.Key, trigger.Key);
            }
        }
    }
}
