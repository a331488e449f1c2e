/*
 * Quartz job that automatically completes one workflow task, taken from the job key name, when its
 * activity allows automatic handling. Execute loads the task and its activity, asks the repository
 * whether the task qualifies, and loads a default user into the shared user context accessor. It
 * then checks an optional query command. On an end activity it may finish the whole instance;
 * otherwise it creates the single next task and marks the current one finished. It then configures
 * a work scope, runs the update, stored-procedure and report actions, saves through
 * repository.SaveAsync, and queues a second round of actions. Abort paths mostly log and return
 * early.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 处理工作流程序中发生到期后的自动待办任务领取
    /// </summary>
    public class WorkflowAutoJob : DisposeJob
    {
        public const string GroupName = "WorkflowAutoJob";

        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The provider goes to the base class and is also kept, so the user context accessor
        /// configured in TryLoadUserContext is the same one that step 5 reads back.
        /// </summary>
        public WorkflowAutoJob(ILogger<IJob> logger, IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// 任务逻辑流程
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task Execute(IJobExecutionContext context)
        {
            //作业开始
            _logger.LogInformation("Executing job {@jobkey} on instance {@instance} fire at utc {@time}",
                context.JobDetail.Key, context.FireInstanceId, context.FireTimeUtc);
            try
            {
                JobKey jobkey = context.JobDetail.Key;
                // The job key name is the task id, so each scheduled job instance handles exactly
                // one task.
                string taskId = jobkey.Name;
                //加载数据库和表实体
                var dbcntProvider = _serviceProvider.GetService<IDbContextProvider>();
                var dbContext = dbcntProvider.Context;
                var repository = _serviceProvider.GetService<IWorkFlowRepository>();

                #region 筛选准备型

                //第 1 步：获取待办任务
                var task = await dbContext.Set<WorkFlowTaskEntity>()
                    .Where(e => e.Id == taskId)
                    .FirstOrDefaultAsync();
                // A missing task is not an error: the job logs at information level and ends
                // normally.
                if (task == null)
                {
                    _logger.LogInformation("Job {key} processing abort, fetch workflow task with id {id} return null", jobkey, taskId);
                    return;
                }

                //第 2 步：获取流程节点
                var activity = await dbContext.Set<WorkFlowActivityEntity>()
                    .Where(e => e.Id == task.ActivityId)
                    .FirstOrDefaultAsync();
                if (activity == null)
                {
                    _logger.LogInformation("Job {key} processing abort, fetch activity with id {id} return null", jobkey, task.ActivityId);
                    return;
                }
                //第 3 步：判断节点是否支持自动办理
                if (!activity.Auto)
                {
                    _logger.LogInformation("Job {key} processing abort, activity {id} {name} not support automatic", jobkey, activity.Id, activity.Name);
                    return;
                }

                //第 4 步：判断待办任务是否符合自动办理条件
                if (!await repository.CanAutoForwardAsync(task, activity))
                {
                    _logger.LogInformation("Job {key} processing abort, task {id} does not meet the automatic process conditions", jobkey, taskId);
                    return;
                }

                //第 5 步：读取用户为当前用户（自动办理）
                await TryLoadDefaultUserContext(dbContext);
                // TryLoadUserContext configures the accessor only when a profile was found, so a
                // null UserContext here stops the job before any entity is changed.
                var userAccessor = _serviceProvider.GetService<IUserContextAccessor>();
                if (userAccessor.UserContext == null)
                {
                    _logger.LogInformation("Job {key} processing abort, fetch user context return null", jobkey);
                    return;
                }

                //第 6 步：执行自动条件命令评估
                int uid = userAccessor.UserContext.Id;
                // If no command row matches AutoCommandId, command is null and
                // CanPassAutoCommandCheck treats that as passing.
                int commandId = activity.AutoCommandId;
                var command = await dbContext.Set<CommandEntity>().AsNoTracking()
                     .Where(e => e.Id == commandId)
                     .FirstOrDefaultAsync();
                if (!await CanPassAutoCommandCheck(jobkey, command, task.ReportId))
                {
                    return;
                }
                #endregion

                #region 准备阶段结束

                //第 7 步：更新待办任务和创建日志
                DateTime currentDate = DateTime.Now;
                // State 3 is the value that the end branch's conflict check treats as done for the
                // other tasks in the same instance.
                task.DealUser = uid;
                task.State = 3;
                task.DealUser = uid;
                task.DealDate = currentDate;
                task.SubmitDate = currentDate;
                // The log is created first and then overwritten with the automatic-handling
                // fields; its ReportId is copied from the task.
                var tasklog = await repository.TryCreateWorkflowTaskLog(task, activity, uid, DateTime.Now);
                tasklog.DealType = (short)WorkFlowTaskLogType.Other;
                tasklog.SubmissionOpinion = activity.OpinionTitle;
                tasklog.OpinionNote = "自动办理";
                tasklog.ReportId = task.ReportId;

                //第 8 步：加载模版解析
                var templateService = _serviceProvider.GetService<ITemplateCache>();
                // The template supplies Main for BuildTaskNote and DataSheets for the work scope
                // configured below.
                var template = await templateService.GetTemplateAsync(activity.TemplateId);

                #region 处解决型

                if (task.ActivityType == (short)WorkflowActivityType.End)
                {
                    string sid = task.InstanceId;
                    // The instance is marked finished only when no other task of the same instance
                    // is in a state other than 3. For example, if a sibling task is still in state
                    // 0, the check finds a conflict, so only ",流程任务结束" is appended and the
                    // instance stays open.
                    if (!await repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == sid && e.Id != taskId && e.State != 3))
                    {
                        // Tracking is requested so the Status and EndDate changes are written by
                        // the later repository.SaveAsync.
                        var up = await repository.GetEntityAsync<WorkFlowInstanceEntity>(e => e.Id == task.InstanceId, null, tracking: true);
                        up.Status = (int)WorkflowInstanceState.Finish;
                        up.EndDate = DateTime.Now;
                        tasklog.Description += ",流程实例结束";
                    }
                    else
                    {
                        tasklog.Description += ",流程任务结束";
                    }
                    task.FlowEnd = (short)WorkflowFlowEnding.Finished;
                }
                #endregion

                #region 处办理型

                else
                {
                    // 1. 获取并检查用户选择的方向
                    var directions = await repository.GetOutDirectionsAsync(activity);
                    // Directions with a null Value have no condition. The job aborts on zero
                    // directions or more than one unconditional direction; for example, three
                    // directions with two null Values give blankCnt 2 and the job stops.
                    int blankCnt = directions.Count(e => e.Value == null);
                    if (directions.Count == 0 || blankCnt > 1)
                    {
                        _logger.LogInformation("Job {key} processing abort, flow directions {total}, unconditional {unconditional}",
                            jobkey, directions.Count, blankCnt);
                        return;
                    }

                    //第 9 步：获取下一个节点，每次只能获取到一个节点(如果包含多个条件则会误判)
                    var nextActivities = await repository.GetNextWorkFlowActivity(directions, task.ReportId);
                    // Exactly one reachable activity is required; zero or several leave the task
                    // for manual handling.
                    if (nextActivities.Count != 1)
                    {
                        _logger.LogInformation("Job {key} processing abort, zero or multiple available activities {count}", jobkey, nextActivities.Count);
                        return;
                    }
                    var nextActivity = nextActivities.First(); //下一个环节

                    //第 10 步：获取下一节点的办理者
                    var handlers = await repository.GetTaskHandlerFromStoreAsync(task, nextActivity);
                    if (!handlers.Any())
                    {
                        _logger.LogInformation("Job {key} processing abort, handlers of next activity {id} {name} return empty", jobkey, nextActivity.Id, nextActivity.Name);
                        return;
                    }

                    //第 10 步：保存时需要TaskNote也带上环节
                    var tasknote = await repository.BuildTaskNote(template.Main, task.ReportId, activity.NoteAreaType, activity.NoteAreaId);

                    //第 11 步：创建任务和任务日志，实体创建
                    var waittasks = await repository.CreateNextWorkflowTask(task, activity, nextActivity, uid, task.ReportId, handlers, tasknote);
                    _logger.LogInformation("Job {key} processing, {num} next task created", jobkey, waittasks.Count);
                    // No created tasks means nothing was forwarded, so the job returns before the
                    // state change and the save.
                    if (!waittasks.Any())
                        return;

                    //第 12 步：更新待办任务状态
                    if (!await repository.UpdateWorkflowTaskStateAsync(taskId, uid, WorkflowTaskState.Pending, WorkflowTaskState.Finished))
                    {
                        // The state change goes from Pending to Finished; if it reports failure,
                        // nothing is saved.
                        _logger.LogInformation(
                            "Job {key} processing abort, change task state from {from} to {to} failed",
                            jobkey, WorkflowTaskState.Pending, WorkflowTaskState.Finished);
                        return;
                    }
                }
                #endregion

                var dbservice = _serviceProvider.GetService<IDatabaseService>();
                IWorkScope workscope = _serviceProvider.GetService<IWorkScope>();
                // The work scope reuses the current connection key and the automatic user, so its
                // actions run against the same database and as the same user.
                workscope.DbConnection.Key = _serviceProvider.GetService<ICurrentDbConnection>().Key;
                workscope.UserContextAccessor.Config(userAccessor.UserContext);
                workscope.WorkContextProvider.Config(p =>
                {
                    p.DataSheets = template.DataSheets.ToList();
                    p.Timing = 4;
                    p.TemplateId = activity.TemplateId;
                    p.RecordId = task.ReportId;
                    // ActivityId stays 0 for the round before the save; it is set to activity.Id
                    // before the second round.
                    p.ActivityId = 0;
                    p.FakeId = 0;
                });
                //触发的脚本执行，更新表单和触发
                var updateAction = dbservice.BuildUpdateTask(workscope);
                var storedAction = dbservice.BuildStoreProcedureTask(workscope, null);
                var informAction = dbservice.BuildInformationTask(workscope);
                var reportAction = dbservice.BuildUpdateReportNormalTask(workscope);

                // Each link runs only if the previous one ran to completion. If updateAction
                // faults, the next continuation is cancelled, awaiting tail throws, and the catch
                // logs it, so SaveAsync is never reached.
                Task tail = Task.Run(updateAction);
                tail = tail.ContinueWith(g => storedAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
                tail = tail.ContinueWith(h => reportAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();

                await tail; //先执行先前的更新动作，不查询直接更新 
                _logger.LogInformation("Job {key} processing, actions before entity changes save finished.", jobkey);
                // A negative result stops the job; zero or more continues to the second round.
                int result = await repository.SaveAsync();
                _logger.LogInformation("Job {key} processing, entity changes saved result {result}", jobkey, result);
                if (result < 0)
                    return;

                //触发的脚本执行，更新表单和触发
                workscope.WorkContextProvider.Config(p => p.ActivityId = activity.Id);
                // This continuation has no option, so it follows the earlier chain whatever its
                // status. informAction also runs after a failed update, while the stored and
                // report actions still need the previous link to complete.
                tail = tail.ContinueWith(i => updateAction()).Unwrap();
                tail = tail.ContinueWith(l => informAction(), TaskContinuationOptions.None).Unwrap();
                tail = tail.ContinueWith(m => storedAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
                tail = tail.ContinueWith(n => reportAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
                // The chain is left running rather than awaited; Dispose as its last link keeps
                // workscope alive until the actions end.
                tail = tail.ContinueWith(o => workscope.Dispose());
                _logger.LogInformation("Job {key} processing, actions after entity changes save finished.", jobkey);

                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so Execute always returns normally to
                // the scheduler.
                _logger.LogError(ex, "Execute workflow auto job failed.");
            }

            //作业结束
            _logger.LogInformation("Executed job {@jobkey} on instance {@instance} ", context.JobDetail.Key, context.FireInstanceId);
        }

        /// <summary>
        /// 设置 DbContext 的用户
        /// 这里寻找编号最小的拥有流程设计权限的用户作为当前用户，
        /// 如果没有，则为0
        /// </summary>
        /// <param name="dbContext"></param>
        /// <returns></returns>
        private async Task TryLoadDefaultUserContext(DbContext dbContext)
        {
            // The join keeps users that hold the designer permission and picks the smallest user
            // id; if users 5 and 9 qualify, uid is 5. With no match, FirstOrDefaultAsync yields 0,
            // and that id is still passed on.
            int role = (int)DefaultRoles.WorkFlowDesigner;
            var uid = await dbContext.Set<UserEntity>().Join(dbContext.Set<UserPermissionEntity>(), u => u.Id, r => r.UserId, (u, r) => new { u, r })
                .Where(e => e.r.PermissionId == role)
                .OrderBy(e => e.u.Id).Select(e => e.u.Id)
                .FirstOrDefaultAsync();

            await TryLoadUserContext(dbContext, uid);
        }

        private async Task TryLoadUserContext(DbContext dbContext, int uid)
        {
            var userService = _serviceProvider.GetService<ILoginService>();
            // The profile is cast with as, so a profile of another type is treated like a missing
            // one.
            var userContext = await userService.GetProfileAsync(uid) as UserContext;
            if (userContext != null)
            {
                _serviceProvider.GetService<IUserContextAccessor>().Config(userContext);
            }
        }

        /// <summary>
        /// The command must be of Query type. Its CommandText part is decompressed before it is
        /// evaluated against record rid.
        /// </summary>
        private async Task<bool> CanPassAutoCommandCheck(JobKey jobkey, CommandEntity? command, int rid)
        {
            // A null command counts as passing.
            if (command == null)
                return true; //没有设置命令，则也同样视为通过

            if (command.Type != (int)SelfCommandType.Query) //仅支持条件评估型
            {
                _logger.LogInformation("Job {key} processing abort, auto condition command type {type} is incorrect value {v}",
                    jobkey, command.Type, SelfCommandType.Query);
                return false;
            }

            //执行自动命令判断，解析表达式
            ExpressionPart part = ExpressionPart.CommandText;
            var commandRepo = _serviceProvider.GetService<ICommandRepository>();
            await commandRepo.DecompressEntityAsync(command, (int)part);

            var (value, error) = await commandRepo.ExecuteCommandEntityAstAsync(command, rid);
            _logger.LogInformation("Job {key} auto condition check result value {value}, error {error}", jobkey, value, error);

            // Only a positive value passes: 1 gives true, and 0 or a negative value gives false.
            // The error is only logged and does not change the outcome.
            return value > 0;
        }
    }
}
