/*
 * Submits the current workflow task. For a routed task it validates the chosen next activity,
 * creates follow-up tasks according to that activity's processing type, writes a submission log
 * and marks the current task finished. Carbon-copy tasks skip routing: they close themselves, and
 * they also finish the workflow instance when no other task in it is still unfinished. All inputs
 * come from the context shared through _lazyContext, and the outcome is written into
 * context.Result and context.Error rather than returned. Every early exit saves the task back
 * through the local RestoreUnsubmittedTaskAsync. The success path ends with a single SaveAsync,
 * followed by trace and index work registered through context.Commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Zennemex.Renvevio;
using Renvevio.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using WebApplication.Filters;
using WorkApplication.Application.WorkFlow;

namespace WebApplication.Controllers
{
    public partial class WorkFlowTaskController : Controller
    {
        /// <summary>
        /// Hidden from routing by NonAction, so it only runs when other controller code calls it
        /// after the context has been populated.
        /// </summary>
        [NonAction]
        public async Task HandleWorkflowDeal()
        {
            // Reading Value creates the context on first use; all later reads and writes,
            // including those in the local restore function, go through this one instance.
            var context = _lazyContext.Value;

            // This timestamp is captured once and reused for the new tasks, their logs, the
            // current task's deal and submit dates, and the restore path, so they all share one
            // value; only the auto-finish and instance-end steps call DateTime.Now again.
            var currentTime = DateTime.Now;
            var profile = _accessor.UserContext;
            var userId = profile.Id;
            var activity = context.WorkFlowActivity;
            var currentTask = context.WorkFlowTask;
            var tasks = new List<WorkFlowTaskEntity>();

            // Item1 is the opinion text and Item2 its note; both end up in SubmissionOpinion and
            // OpinionNote of the current task's log.
            Tuple<string, string> opinion;
            // For message activities the opinion comes straight from the request; otherwise it is
            // read back from stored data for this record and activity.
            if (activity.IsMessage)
            {
                opinion = Tuple.Create(context.Request.Opinion, context.Request.OpinionNote);
            }
            else
            {
                var table = await _repository.GetWorkFlowOpinionAsync(context.RecordId, activity);
                // An empty or missing table gives a null row, so both opinion parts become null
                // instead of throwing.
                var row = table.IsNullOrEmpty() ? null : table.Rows[0];
                // Column 0 is taken as the opinion text and column 1 as the note; with a null row
                // the ?. operators yield null for both.
                var opinionText = row?[0].ToString(); var opinionNote = row?[1].ToString();
                opinion = Tuple.Create(opinionText, opinionNote);
            }

            // 记录定义的列
            var columns = new DefinedColumn[] { DefinedColumn.Id, DefinedColumn.FillUid
                , DefinedColumn.FillOid, DefinedColumn.FiilDate, DefinedColumn.ModUid
                , DefinedColumn.ModDate, DefinedColumn.Workflow, DefinedColumn.Lock
                , DefinedColumn.State, DefinedColumn.Tag, DefinedColumn.StringTag };

            // 结束节点任务id
            var finshedActivityId = 0;
            // 办理中任务对象，结束时的任务记录
            WorkFlowTaskEntity dealTask = null;
            // dealTask and taskLog are only set when a Preemptive next activity is an End node;
            // they gate both the auto-finish block and the end-node trace further down.
            WorkFlowTaskLogEntity taskLog = null;

            // Any task that is not a carbon copy must be routed to a next activity; carbon copies
            // take the else branch and never create new tasks.
            if (currentTask.ActivityType != (int)WorkflowActivityType.CarbonCopy)
            {
                // DealUser is set before validation, so the three exits that mark the task
                // ProcessingPaused keep this user as DealUser; the restore function resets
                // DealUser to 0 only when the state is not paused.
                currentTask.DealUser = profile.Id;
                // A NextId of zero or less means no next node was chosen. The task is paused and
                // saved, and the response still has Code 0, so this counts as a pause rather than
                // an error.
                if (context.Request.NextId <= 0)
                {
                    var result = JObject.FromObject(new WorkFlowResult()
                    {
                        Code = 0,
                        Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskPaused),
                        TaskId = currentTask.Id,
                        RecordId = currentTask.ReportId
                    });
                    OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                    context.Result = Ok(result);
                    // The state must be set before RestoreUnsubmittedTaskAsync runs, because that
                    // function looks at it to choose between keeping the pause and reverting to
                    // Pending.
                    currentTask.State = (int)WorkflowTaskState.ProcessingPaused;
                    await RestoreUnsubmittedTaskAsync();
                    return;
                }
                else
                {
                    // The id filter is limited to activities owned by the task's workflow, so an
                    // id belonging to another workflow is treated the same as a missing one.
                    var activities = await _repository.QueryWorkFlowActivities(e => e.Id == context.Request.NextId && e.Owner == currentTask.WorkFlowId);
                    var nextActivity = activities.FirstOrDefault();
                    // This is the only validation failure that does not set ProcessingPaused, so
                    // the restore function puts the task back to Pending with DealUser 0.
                    if (nextActivity == null)
                    {
                        context.Error = true;
                        var result = JObject.FromObject(new WorkFlowResult()
                        {
                            Code = -1,
                            Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowNextNodeNotExist)
                        });
                        OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                        context.Result = Ok(result);
                        await RestoreUnsubmittedTaskAsync();
                        return;
                    }
                    else if (!await _repository.CheckConflictAsync<WorkFlowDirectionEntity>(e => e.PrevId == currentTask.ActivityId && e.NextId == nextActivity.Id))
                    {
                        context.Error = true;
                        var result = JObject.FromObject(new WorkFlowResult()
                        {
                            Code = -1,
                            Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowDirectonNotExist)
                        });
                        OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                        context.Result = Ok(result);
                        currentTask.State = (int)WorkflowTaskState.ProcessingPaused;
                        await RestoreUnsubmittedTaskAsync();
                        return;
                    }
                    else
                    {
                        // A non-empty handler list is required, because each routing type below
                        // builds its ExecUser values or per-handler tasks from it.
                        var taskHandler = await GetTaskHandlerAsync(nextActivity, profile);
                        if (!taskHandler.Any())
                        {
                            context.Error = true;
                            var result = JObject.FromObject(new WorkFlowResult()
                            {
                                Code = -1,
                                Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowHandlerNotExist),
                            });
                            OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                            context.Result = Ok(result);
                            currentTask.State = (int)WorkflowTaskState.ProcessingPaused;
                            await RestoreUnsubmittedTaskAsync();
                            return;
                        }
                        else
                        {
                            // 判断目标处理节点类型
                            if (activity.DealType == (int)WorkflowActivityProcessType.Countersign && await _repository.CheckConflictAsync<WorkFlowTaskEntity>(
                                    e => e.Id != currentTask.Id && e.PrevId == currentTask.PrevId && e.State != (int)WorkflowTaskState.Finished
                                ))
                            {
                                // Reached when the current activity is Countersign and another
                                // unfinished task shares this task's PrevId. Other countersigners
                                // are still pending, so no next tasks are created; the result is
                                // set now, which stops the generic result from being set again
                                // later.
                                var result = JObject.FromObject(new WorkFlowResult()
                                {
                                    Code = 0,
                                    Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskSubmit),
                                    TaskId = currentTask.Id,
                                    RecordId = currentTask.ReportId
                                });
                                OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                                context.Result = Ok(result);
                            }
                            else
                            {
                                // The note is built from the master data sheet only. When there is
                                // no master sheet, or DataSheets is null, the note is an empty
                                // string.
                                var record = context.DataSheets?.FirstOrDefault(e => e.Type == (int)DataSheetType.Master);
                                // 加签不存在审批项，给予空字符串
                                var remarks = record != null ? await _repository.BuildTaskNote(record, context.RecordId, activity.NoteAreaType, activity.NoteAreaId) : string.Empty;

                                // 生成新任务
                                var newTasks = new List<WorkFlowTaskEntity>();
                                // Each case creates tasks in the same pattern: build the task, add
                                // it, then add a Pending log entry for it. A DealType other than
                                // these three creates nothing and falls into the empty-list error
                                // below.
                                switch (nextActivity.DealType)
                                {
                                    // Preemptive creates one shared task whose ExecUser lists
                                    // every handler, so whichever handler claims it first
                                    // processes it.
                                    case (int)WorkflowActivityProcessType.Preemptive:
                                    {
                                        var newTask = _repository.CreateNewWorkflowTask(currentTask, nextActivity);
                                        newTask.State = (int)WorkflowTaskState.Pending;
                                        newTask.CreateUser = userId;
                                        newTask.CreateDate = currentTime;
                                        newTask.ExecUser = FormatTaskExecutor(taskHandler);
                                        newTask.DealUser = 0;
                                        newTask.DealDate = null;
                                        newTask.TemplateId = nextActivity.TemplateId;
                                        newTask.ReportId = context.RecordId;
                                        newTask.ForkTemplateId = 0;
                                        newTask.ForkReportId = 0;
                                        newTask.Note = remarks;
                                        newTasks.Add(newTask);
                                        // The Transfer and End handling below runs after this add
                                        // call on the same newTask object.
                                        await _repository.AddWorkflowTask(newTask);
                                        var newLog = CreateLogofWorkflowTask(newTask, entry => {
                                            entry.DealUser = userId;
                                            entry.DealDate = currentTime;
                                            entry.DealType = (short)WorkflowTaskState.Pending;
                                            entry.Description = "创建流程任务[" + nextActivity.Name + "]";
                                        });
                                        await _repository.AddWorkflowTaskLog(newLog);
                                        // 子表
                                        if (nextActivity.Type == (int)WorkflowActivityType.Transfer)
                                        {
                                            // For a Transfer node the task detaches from the
                                            // record: ReportId becomes 0 and the fork fields point
                                            // at the current activity's template and record.
                                            newTask.ReportId = 0;
                                            newTask.ForkTemplateId = activity.TemplateId;
                                            newTask.ForkReportId = context.RecordId;
                                        }
                                        else if (nextActivity.Type == (int)WorkflowActivityType.End)
                                        {
                                            // 系统类型下一节点可直接关闭流程（仅竞领类型）
                                            dealTask = newTask;
                                            // Keeping both references lets the auto-finish block
                                            // complete this End task and its log in the same
                                            // request.
                                            taskLog = newLog;
                                        }
                                        break;
                                    }
                                    // Concurrent creates one task per handler. ReportId is 0 and
                                    // the fork fields point at the current record, so with
                                    // handlers [5, 9] two tasks are created, each carrying
                                    // ForkReportId = RecordId.
                                    case (int)WorkflowActivityProcessType.Concurrent:
                                        foreach (var handlerId in taskHandler)
                                        {
                                            var newTask = _repository.CreateNewWorkflowTask(currentTask, nextActivity);
                                            newTask.State = (int)WorkflowTaskState.Pending;
                                            newTask.CreateUser = userId;
                                            newTask.CreateDate = currentTime;
                                            // Each task's ExecUser is built from a single handler,
                                            // and that handler's id is also used as DealUser of
                                            // the matching log entry.
                                            newTask.ExecUser = FormatTaskExecutor(new[] { handlerId });
                                            newTask.DealUser = 0;
                                            newTask.DealDate = null;
                                            newTask.TemplateId = nextActivity.TemplateId;
                                            newTask.ReportId = 0;
                                            newTask.ForkTemplateId = currentTask.TemplateId;
                                            newTask.ForkReportId = context.RecordId;
                                            newTask.Note = remarks;
                                            // For Transfer nodes the fork template switches from
                                            // the current task's TemplateId to the current
                                            // activity's TemplateId.
                                            if (nextActivity.Type == (int)WorkflowActivityType.Transfer)
                                            {
                                                newTask.ReportId = 0;
                                                newTask.ForkTemplateId = activity.TemplateId;
                                                newTask.ForkReportId = context.RecordId;
                                            }
                                            newTasks.Add(newTask);
                                            await _repository.AddWorkflowTask(newTask);
                                            var newLog = CreateLogofWorkflowTask(newTask, entry => {
                                                entry.DealUser = handlerId;
                                                entry.DealDate = currentTime;
                                                entry.DealType = (short)WorkflowTaskState.Pending;
                                                entry.Description = "创建流程任务[" + nextActivity.Name + "]";
                                            });
                                            await _repository.AddWorkflowTaskLog(newLog);
                                        }
                                        break;
                                    // Countersign also creates one task per handler but keeps
                                    // ReportId on the record with no fork. These sibling tasks
                                    // share one PrevId, which is what the countersign-wait check
                                    // above looks for.
                                    case (int)WorkflowActivityProcessType.Countersign:
                                        foreach (var handlerId in taskHandler)
                                        {
                                            var newTask = _repository.CreateNewWorkflowTask(currentTask, nextActivity);
                                            newTask.State = (int)WorkflowTaskState.Pending;
                                            newTask.CreateUser = userId;
                                            newTask.CreateDate = currentTime;
                                            newTask.ExecUser = FormatTaskExecutor(new[] { handlerId });
                                            newTask.DealUser = 0;
                                            newTask.DealDate = null;
                                            newTask.TemplateId = nextActivity.TemplateId;
                                            newTask.ReportId = context.RecordId;
                                            newTask.ForkTemplateId = 0;
                                            newTask.ForkReportId = 0;
                                            newTask.Note = remarks;
                                            newTasks.Add(newTask);
                                            await _repository.AddWorkflowTask(newTask);
                                            var newLog = CreateLogofWorkflowTask(newTask, entry => {
                                                entry.DealUser = handlerId;
                                                entry.DealDate = currentTime;
                                                entry.DealType = (short)WorkflowTaskState.Pending;
                                                entry.Description = "创建流程任务[" + nextActivity.Name + "]";
                                            });
                                            await _repository.AddWorkflowTaskLog(newLog);
                                        }
                                        break;
                                }

                                // 后续任务必须有创建任务（例如子表在处理过程中选择空数据需要重新修改）
                                if (!newTasks.Any())
                                {
                                    // An empty list can only come from a next DealType that none
                                    // of the cases handle. The task is paused and saved, and the
                                    // response reports that no next task was created.
                                    context.Error = true;
                                    var result = JObject.FromObject(new WorkFlowResult()
                                    {
                                        Code = -1,
                                        Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowNextTaskNotCreate),
                                    });
                                    OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                                    context.Result = Ok(result);
                                    currentTask.State = (int)WorkflowTaskState.ProcessingPaused;
                                    await RestoreUnsubmittedTaskAsync();
                                    return;
                                }
                                else
                                {
                                    // 流程自动办理
                                    if (nextActivity.Auto && dealTask != null && taskLog != null)
                                    {
                                        // Auto-finish applies only to an automatic Preemptive End
                                        // node. The new End task is closed at once with FlowEnd =
                                        // 1, and its log is rewritten from the creation entry into
                                        // a submission entry.
                                        dealTask.State = (int)WorkflowTaskState.Finished;
                                        // The first handler becomes the deal user; this read has
                                        // to happen before the Clear call below.
                                        dealTask.DealUser = taskHandler.First();
                                        dealTask.DealDate = DateTime.Now;
                                        dealTask.FlowEnd = 1;
                                        taskLog.DealUser = dealTask.DealUser;
                                        taskLog.DealDate = dealTask.DealDate;
                                        taskLog.DealType = 1;
                                        taskLog.Description = "提交流程任务[" + nextActivity.Name + "]";
                                        taskLog.SubmissionOpinion = nextActivity.OpinionTitle;
                                        taskLog.OpinionNote = "自动办理";
                                        finshedActivityId = nextActivity.Id;
                                        // Clearing the handler list means context.NotifyUser is
                                        // empty after an automatic finish, so no one is notified
                                        // about an End task that is already closed.
                                        taskHandler.Clear();

                                        var sid = currentTask.InstanceId;
                                        // The instance is finished only if no other unfinished
                                        // task exists in it besides the current one.
                                        if (!await _repository.CheckConflictAsync<WorkFlowTaskEntity>(
                                            e => e.InstanceId == sid && e.Id != currentTask.Id && e.State != (int)WorkflowTaskState.Finished
                                        ))
                                        {
                                            taskLog.Description += ",流程实例结束";
                                            // The instance is loaded from the repository only when
                                            // the context does not already hold it; in both cases
                                            // the status and end date are set on the loaded
                                            // entity.
                                            if (context.WorkFlowInstance == null)
                                            {
                                                var instance = await _repository.GetWorkFlowInstance(currentTask.InstanceId);
                                                instance.Status = (int)WorkflowInstanceState.Finish;
                                                instance.EndDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                context.WorkFlowInstance.Status = (int)WorkflowInstanceState.Finish;
                                                context.WorkFlowInstance.EndDate = DateTime.Now;
                                            }
                                        }
                                    }

                                    // tasks collects the tasks sent to message alerts and to the
                                    // trace. On this branch it holds the new tasks; on the
                                    // carbon-copy branch it holds the current task.
                                    tasks.AddRange(newTasks);
                                    context.NotifyUser = taskHandler;
                                }
                            }

                            // 创建当前办理任务记录
                            var log = await _repository.GetEntityAsync<WorkFlowTaskLogEntity>(
                                e => e.TaskId == context.WorkFlowTask.Id && e.DealType == 0
                            ) ?? new WorkFlowTaskLogEntity();
                            // An existing log for this task with DealType 0 is reused and updated;
                            // otherwise a new log is created, so each submission leaves at most
                            // one such log per task.
                            log.Name = activity.Name;
                            log.ActivityId = activity.Id;
                            log.Description = "提交流程任务[" + activity.Name + "]";
                            log.TaskId = context.WorkFlowTask.Id;
                            log.InstanceId = context.WorkFlowTask.InstanceId;
                            log.DealType = 1;
                            log.DealUser = userId;
                            log.DealDate = currentTime;
                            log.SubmissionOpinion = opinion.Item1;
                            log.OpinionNote = opinion.Item2;
                            log.ReportId = context.WorkFlowTask.ReportId;
                            log.SubmitDate = context.WorkFlowTask.CreateDate;
                            // The current task's log is written on both the countersign-wait
                            // branch and the task-creation branch, because both fall through to
                            // this point.
                            await _repository.AddWorkflowTaskLog(log);

                            // The result is still null on the task-creation path, so the generic
                            // submit result is produced here; the countersign-wait branch has
                            // already set its own.
                            if (context.Result == null)
                            {
                                var result = JObject.FromObject(new WorkFlowResult()
                                {
                                    Code = 0,
                                    Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskSubmit),
                                    TaskId = currentTask.Id,
                                    RecordId = currentTask.ReportId
                                });
                                OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                                context.Result = Ok(result);
                            }
                        }
                    }
                }
            }
            else
            {
                // The carbon-copy branch fills in the same log fields as the routed branch, and
                // then adds a suffix that depends on whether the instance ends.
                var log = await _repository.GetEntityAsync<WorkFlowTaskLogEntity>(
                    e => e.TaskId == context.WorkFlowTask.Id && e.DealType == 0
                ) ?? new WorkFlowTaskLogEntity();
                log.Name = activity.Name;
                log.ActivityId = activity.Id;
                log.Description = "提交流程任务[" + activity.Name + "]";
                log.TaskId = context.WorkFlowTask.Id;
                log.InstanceId = context.WorkFlowTask.InstanceId;
                log.DealType = 1;
                log.DealUser = userId;
                log.DealDate = currentTime;
                log.SubmissionOpinion = opinion.Item1;
                log.OpinionNote = opinion.Item2;
                log.ReportId = context.WorkFlowTask.ReportId;
                log.SubmitDate = context.WorkFlowTask.CreateDate;
                // When no other task in this instance is still unfinished, the carbon copy is the
                // last task, and the whole instance is closed.
                var sid = currentTask.InstanceId;
                if (!await _repository.CheckConflictAsync<WorkFlowTaskEntity>(
                    e => e.InstanceId == sid && e.Id != currentTask.Id && e.State != (int)WorkflowTaskState.Finished
                ))
                {
                    // The instance is always reloaded here and stored on the context, so the
                    // commit step below can read it from context.WorkFlowInstance.
                    context.WorkFlowInstance = await _repository.GetWorkFlowInstance(context.WorkFlowTask.InstanceId);
                    context.WorkFlowInstance!.Status = (int)WorkflowInstanceState.Finish;
                    context.WorkFlowInstance.EndDate = DateTime.Now;

                    var result = JObject.FromObject(new WorkFlowResult()
                    {
                        Code = 0,
                        Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowFinished),
                        TaskId = context.WorkFlowTask.Id,
                        RecordId = context.WorkFlowTask.ReportId
                    });
                    OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                    context.Result = Ok(result);
                    // The suffix is appended after the log fields are set and before the log is
                    // added, so the saved description carries it.
                    log.Description += ",流程实例结束";
                }
                else
                {
                    var result = JObject.FromObject(new WorkFlowResult()
                    {
                        Code = 0,
                        Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskFinished),
                        TaskId = context.WorkFlowTask.Id,
                        RecordId = context.WorkFlowTask.ReportId
                    });
                    OnAfterExecuteWorkFlowOperationEvent(result, context.MetaData);
                    context.Result = Ok(result);
                    log.Description += ",流程任务结束";
                }
                await _repository.AddWorkflowTaskLog(log);
                // currentTask refers to the same object as context.WorkFlowTask, so FlowEnd = 1
                // also makes the first commit below include the workflow instance.
                context.WorkFlowTask.FlowEnd = 1;
                tasks.Add(context.WorkFlowTask);
            }

            // 抄送通知
            await WorkFlowCarbonCopyAsync(activity, currentTask, profile);

            // 消息通知
            if (activity.MessageTarget > 0 && tasks.Any())
            {
                // Alerts go out only when the activity has a message target and at least one task
                // was collected; an empty task list sends nothing.
                await _repository.WorkFlowMsgAlertAsync(activity, currentTask, tasks, profile);
            }

            // 本次任务处理完成
            currentTask.State = (int)WorkflowTaskState.Finished;
            // Both branches reach this point, so every submission that did not exit early ends
            // with the current task Finished and stamped with this user and the shared timestamp.
            currentTask.DealUser = userId;
            currentTask.DealDate = currentTime;
            currentTask.SubmitDate = currentTime;
            // A save result of zero or less is treated as failure: a Conflict result replaces the
            // success result set earlier, and no commit actions are registered.
            if (await _repository.SaveAsync() <= 0)
            {
                context.Error = true;
                context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlowTask));
            }
            else
            {
                // Trace recording is passed to context.Commit as a delegate, so it is only
                // registered after a successful save.
                context.Commit(() =>
                {
                    var flowData = new FlowRecordData();
                    flowData.Columns = columns;
                    flowData.WorkFlow = context.WorkFlow;
                    // The instance is attached only when the current task ended the flow, taking
                    // context.WorkFlowInstance first and the task's own instance second.
                    if (currentTask.FlowEnd == 1)
                        flowData.WorkFlowInstance = context.WorkFlowInstance ?? context.WorkFlowTask?.WorkFlowInstance;
                    flowData.WorkFlowActivity = context.WorkFlowActivity;
                    if (context.WorkFlowActivity.MessageTarget > 0 && tasks.Any())
                    {
                        flowData.WorkFlowTasks = tasks;
                    }
                    flowData.WorkFlowTask = currentTask;
                    return _loginService.AddWorkFlowTrace(flowData);
                });

                // A second trace is registered for the End task that was finished automatically;
                // finshedActivityId is non-zero only on that path.
                if (finshedActivityId > 0 && dealTask != null)
                {
                    // 结束节点跟踪
                    var lastProfile = profile;
                    // When the End task's deal user is someone else, that user's profile is
                    // loaded; if it cannot be obtained as a UserContext, the end-node trace is
                    // skipped.
                    if (dealTask.DealUser != lastProfile.Id)
                    {
                        lastProfile = await _loginService.GetProfileAsync(dealTask.DealUser) as UserContext;
                    }

                    if (lastProfile != null)
                    {
                        context.Commit(() =>
                        {
                            var flowData = new FlowRecordData();
                            flowData.Columns = columns;
                            flowData.WorkFlow = context.WorkFlow;
                            if (dealTask.FlowEnd == 1)
                                flowData.WorkFlowInstance = context.WorkFlowInstance ?? context.WorkFlowTask?.WorkFlowInstance;
                            // Inside the delegate the End activity is reused if it happens to be
                            // the current one; otherwise it is queried and waited on
                            // synchronously.
                            var finalActivity = activity.Id == finshedActivityId ? activity :
                                 _repository.QueryWorkFlowActivity(e => e.Id == finshedActivityId).ContinueWith(t => t.Result).GetAwaiter().GetResult();
                            flowData.WorkFlowActivity = finalActivity;
                            if (finalActivity.MessageTarget > 0)
                            {
                                flowData.WorkFlowTasks = new WorkFlowTaskEntity[] { dealTask };
                            }
                            flowData.WorkFlowTask = dealTask;
                            return _loginService.AddWorkFlowTrace(flowData);
                        });
                    }
                }
                // Registered last, after the trace delegates, and only on a successful save; it
                // passes the record id and the context's data source.
                context.Commit(() => DocDatabase.RecordSettledIndex(context.RecordId, context.DataSource));
            }

            // 任务未提交时恢复任务状态并保存
            async Task RestoreUnsubmittedTaskAsync()
            {
                // A task that was explicitly paused keeps its paused state and its deal user; any
                // other state reverts to Pending with no deal user.
                if (currentTask.State != (int)WorkflowTaskState.ProcessingPaused)
                {
                    currentTask.State = (int)WorkflowTaskState.Pending;
                    currentTask.DealUser = 0;
                }
                // SubmitDate is cleared and DealDate updated in every case, so a task that was not
                // submitted carries no submission date after it is saved.
                currentTask.DealDate = currentTime;
                currentTask.SubmitDate = null;
                // If this save fails, the Conflict result replaces whatever result the caller set
                // just before the call.
                if (await _repository.SaveAsync() <= 0)
                {
                    context.Error = true;
                    context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlowTask));
                }
            }
        }
    }
}
