using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using Renvevio.Infrastructure;
using Renvevio.Interfaces;

namespace Renvevio.DomainModels
{
    public class WriteFormulaJob : DisposeJob
    {
        public const string GroupName = "WriteFormulaJob";
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;

        public WriteFormulaJob(ILogger<IJob> logger, IServiceProvider provider) : base(provider)
        {
            _logger = logger;
            _provider = provider;
        }

#if FOREIGN_LAYER_PIECE // written against a cron/formula layer (WorkVariable, RenvevioConnection, IWorkScope.Invoke,
        // InteractCronJobAction, RenvevioPlusExtension, JobConstants) that exists nowhere in the delivery; replaced below.
        /// <summary>
        /// Quartz entry point. The job detail key name must parse as an int; it is used both as the
        /// cron job id looked up in the repository and as the node id searched in its Nodes.
        /// </summary>
        public override async Task Execute(IJobExecutionContext context)
        {
            var jobId = int.Parse(context.JobDetail.Key.Name);
            var entity = await _provider.GetService<ICronJobRepository>().Get(jobId);
            var quartz = _provider.GetService<IScheduler>();
            var strLocalizer = _provider.GetService<IStringLocalizer>();
            var db = _provider.GetService<DbContext>();
            var source = "";


            // Put the connection info before the work scope runs, because formula actions read it
            // from the context while they run.
            context.Put(WorkVariable.Conninfo, new RenvevioConnection(entity.DbConnectionString)
            {
                DbSchema = entity.DbSchema,
                CommandTimeout = entity.Timeout
            });

            var jj = _provider.GetService<IWorkScope>()
                .Invoke(ritem =>
                {
                    var repo = ritem.GetService<IWriteFormulaRepository>();
                    // Null when no node has the job's id; only the formula path checks this, by
                    // throwing.
                    var currentJob = entity.Nodes.FirstOrDefault(e => e.Id == jobId);
                    // The next step is the first active node with a higher Seq. For example, with
                    // Seq 1, 2 and 3 where 2 is inactive, running 1 schedules 3.
                    var nextJob =
                        entity.Nodes.Where(e => e.Seq > currentJob.Seq && e.State).OrderBy(e => e.Seq)
                            .FirstOrDefault();

                    // A job left Busy by an earlier run is refused, so it is not reentered while
                    // another step is still in progress.
                    if (entity.Status == (int) Renvevio.CronJobState.Busy)
                    {
                        throw new InvalidOperationException(strLocalizer["Service busy"]);
                    }

                    // Path for partitions below LIMIT_SEQ. It only pauses this job's trigger and
                    // gives back null.
                    async Task<UserEntity> GenUser()
                    {
                        await quartz.PauseTrigger(new TriggerKey(jobId.ToString()));
                        return null;
                    }


                    // Runs every stored formula for the current node, persists the status and last
                    // step, then schedules the next node. It always returns null.
                    async Task<WriteFormulaEntity> GenWriteformula()
                    {
                        if (currentJob == null)
                        {
                            throw new InvalidOperationException("重複背景工序請檢查");
                        }

                        var state = Renvevio.CronJobState.None;
                        Exception ex = null;
                        try
                        {
                            context.Put(WorkVariable.CronJobNode, currentJob);
                            var param = context.GetMergedParam();
                            // A name is required in the context before any formula runs; without
                            // one, the loop is never reached.
                            if (string.IsNullOrEmpty(context.Get<string>("_WriteFormulaName")))
                            {
                                throw new InvalidOperationException("未指定作動名稱");
                            }

                            var pattern = context.Get<string>(WorkVariable.FormulaName);
                            var jwform = await repo.GetWriteFormula();
                            context.Put(WorkVariable.FormulaOriginSourceName,context.Get<WriteFormulaEntity>().FormulaName);

                            foreach (var form in jwform)
                            {
                                var newText = ObjectReflector.CreateInstance<InteractCronJobAction>(form.Action)
                                    .Execute(form.Formula, context);
                                // A non-zero result marks the job Busy and pauses its trigger, but
                                // only when no formula name pattern is set.
                                if (newText.ToSafetyString() != "0" && string.IsNullOrEmpty(pattern))
                                {
                                    state = Renvevio.CronJobState.Busy;

                                    await quartz.PauseTrigger(new TriggerKey(jobId.ToString()));
                                }

                                if (Convert.ToInt32(newText.ExpressionValue) != 0 &&
                                    string.IsNullOrEmpty(pattern))
                                {
                                    var syncover = "";
                                    switch (form.Action)
                                    {
                                        // For CheckSyncover, the second formula element is
                                        // localized when there is one; otherwise the first element
                                        // is shown as it stands.
                                        case "CheckSyncover" when form.Formula.Length > 1:
                                            syncover = "，" + strLocalizer[form.Formula[1]];
                                            break;
                                        case "CheckSyncover" when form.Formula.Length < 2:
                                            syncover = "，" + form.Formula[0];
                                            break;
                                    }

                                    _logger.LogInformation(
                                        $"Job {jobId} write formula {form.Action}: {strLocalizer[newText.ToSafetyString()]}{syncover}");
                                }

                                // Once the job is Busy, the rest of the formulas are skipped.
                                if (state == CronJobState.Busy)
                                {
                                    break;
                                }
                            }

                            context.Del(WorkVariable.CronJobNode);

                            ex = null;
                        }
                        catch (Exception e)
                        {
                            ex = e;
                            context.Del(WorkVariable.CronJobNode);
                            throw ;
                        }
                        finally
                        {
                            if (ex == null)
                            {
                                context.Del(WorkVariable.CronJobNode);
                            }

                            if (ex != null)
                            {
                                state = CronJobState.Error;
                            }


                            // This always runs, even after an exception, so LastProc and Status
                            // are saved either way. RunState is written as Completed in both
                            // cases, and only Status tells an error apart.
                            entity.LastProc = currentJob.Id;
                            entity.RunState = (int)CronJobState.Completed;
                            entity.Status = (int) state;
                            await db.SaveChangesAsync();
                            context.Del(WorkVariable.CronJobNode);
                            context.Remove(WorkVariable.FormulaOriginSourceName);
                            context.Del<string>(RenvevioPlusExtension.FormulaExtensionName);
                            context.Del<object>(RenvevioPlusExtension.FormulaParameter);
                            context.Del<object>(RenvevioPlusExtension.FormulaExtensionBuilder);
                           
                        }

                        if (nextJob != null)
                        {
                            var nextTrigger = TriggerBuilder.Create()
                                .WithIdentity(new TriggerKey(nextJob.Id.ToString(), nextJob.JobPartition.ToString()))
                                .ForJob(nextJob.JobId.ToString())
                                .WithSimpleSchedule(s => s.WithRepeatCount(0))
                                .Build();
                            // Removing the old trigger first lets ScheduleJob add one under the
                            // same key without a clash.
                            await quartz.UnscheduleJob(nextTrigger.Key);
                            var existsJob = await quartz.GetJobDetail(new JobKey(nextTrigger.JobKey.Name));
                            await quartz.ScheduleJob(CreateWriteFormulaJob(nextJob.JobPartition.ToString(),
                                nextTrigger.JobKey.Name), nextTrigger);
                            await quartz.ResumeTrigger(nextTrigger.Key);
                        }

                        return null;
                    }

                    // The current node is deactivated and marked for update before either path
                    // runs. It is saved only by the SaveChangesAsync call in the formula path.
                    currentJob.State = false;
                    db.Update(currentJob);
                    return currentJob.JobPartition < JobConstants.LIMIT_SEQ ? (Task) GenUser() : GenWriteformula();
                });
            await jj;
        }
#else
        /// <summary>
        /// Quartz entry point, scheduled by CronJobRepository.BuildJobAsync with the cron job id in
        /// "id" and the node id in "jobId". Runs the write formula the node names (TargetId) as the
        /// job's executor, logs the outcome, then queues the next enabled node or stops the job.
        /// </summary>
        public override async Task Execute(IJobExecutionContext context)
        {
            var id = context.JobDetail.JobDataMap.GetInt("id");
            var jobId = context.JobDetail.JobDataMap.GetInt("jobId");
            if (id < 0 || jobId < 0)
            {
                return;
            }

            var cronJobRepository = _provider.GetService<ICronJobRepository>();
            var scheduler = _provider.GetService<ICurrentScheduler>().SolutionInstance;
            var str = _provider.GetService<IStringLocalizer>();

            var cronJob = await cronJobRepository.GetCronJobEntityAsync(id, false).ConfigureAwait(false);
            var currentJob = cronJob?.Nodes?.FirstOrDefault(e => e.Id == jobId);
            if (currentJob == null)
            {
                if (cronJob != null)
                {
                    await cronJobRepository.UpdateExecutionStateAsync(cronJob.Id, CronJobExecutionState.Stopped).ConfigureAwait(false);
                    await cronJobRepository.SaveAsync().ConfigureAwait(false);
                }
                return;
            }

            IWorkScope workScope = null;
            try
            {
                var formula = await _provider.GetService<IWriteFormulaRepository>().GetWriteFormulaEntityAsync(currentJob.TargetId).ConfigureAwait(false);
                if (formula == null || formula.AstQuery == null)
                {
                    throw new InvalidOperationException($"write formula {currentJob.TargetId} of cron job node {jobId} is missing or not compiled");
                }

                workScope = _provider.GetService<IWorkScope>();
                workScope.DbConnection.Key = _provider.GetService<ICurrentDbConnection>().Key;
                var executor = cronJob.Executor > 0 ? cronJob.Executor : cronJob.CreateUser;
                if (await _provider.GetService<ILoginService>().GetProfileAsync(executor).ConfigureAwait(false) is UserContext profile)
                {
                    workScope.UserContextAccessor.Config(profile);
                }
                workScope.WorkContextProvider.Config(p =>
                {
                    p.Param = new JObject();
                    p.TemplateId = formula.Owner;
                    p.RecordId = 0;
                    p.ActivityId = 0;
                });

                var repository = (IWriteFormulaRepository)workScope.ServiceProvider.GetService(typeof(IWriteFormulaRepository));
                var error = await repository.ExecuteFormulaEntityAstAsync(formula, workScope).ConfigureAwait(false);
                if (error != null)
                {
                    throw new InvalidOperationException(error);
                }

                await cronJobRepository.AddLogAsync(new CronJobLogEntity
                {
                    Owner = cronJob.Id,
                    LogDateTime = DateTime.Now,
                    Description = str.GetRawString(Renvevio.Localization.MessageId.ExecuteJobSuccess, currentJob.Name)
                }).ConfigureAwait(false);

                // The next step is the lowest Seq above the current one among enabled nodes.
                var nextJob = cronJob.Nodes.OrderBy(e => e.Seq).FirstOrDefault(e => e.Seq > currentJob.Seq && e.State);
                if (nextJob is null)
                {
                    await cronJobRepository.AddLogAsync(new CronJobLogEntity
                    {
                        Owner = cronJob.Id,
                        LogDateTime = DateTime.Now,
                        Description = str.GetRawString(Renvevio.Localization.MessageId.ExecuteAllJobEnd)
                    }).ConfigureAwait(false);
                    await cronJobRepository.UpdateExecutionStateAsync(cronJob.Id, CronJobExecutionState.Stopped).ConfigureAwait(false);
                }

                await cronJobRepository.SaveAsync().ConfigureAwait(false);
                await cronJobRepository.CreateNextJob(scheduler, cronJob, nextJob).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"write formula job error for entity-{id}");
                await cronJobRepository.AddLogAsync(new CronJobLogEntity
                {
                    Owner = cronJob.Id,
                    LogDateTime = DateTime.Now,
                    Description = str.GetRawString(Renvevio.Localization.MessageId.ExecuteJobError, currentJob.Name)
                }).ConfigureAwait(false);
                await cronJobRepository.UpdateExecutionStateAsync(id, CronJobExecutionState.Stopped).ConfigureAwait(false);
                await cronJobRepository.SaveAsync().ConfigureAwait(false);
            }
            finally
            {
                workScope?.Dispose();
            }
        }
#endif
    }
}
