/*
 * Checks whether a requested workflow task operation is allowed and rolls a task back one step.
 * The checks look at the current activity's settings, the task's state and dealing user, and other
 * tasks stored in the repository. The rollback helper extends a chain of Tasks that the caller
 * passes in: it awaits the chain, may delete the record the work context points at, then queues
 * context configuration and an update step. It caches template sheets per template id in a
 * dictionary the caller supplies, and loads them through column-limiting projections when they are
 * missing. A private result type serializes code, message, taskId and recordId under lower-case
 * JSON names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    public partial class WorkFlowTaskController : Controller
    {
        /// <summary>
        /// Returns null when the operation passes every check for its case; otherwise it returns
        /// the response for the first check that failed. A null entity means no task exists yet, so
        /// the Head node of the flow is used as the activity.
        /// </summary>
        private async Task<IActionResult> CheckTaskOperation(int operation, WorkFlowTaskEntity entity, WorkFlowEntity workFlow, UserContext profile)
        {
            var userId = profile.Id;
            // The user id is wrapped in commas so that Contains matches whole ids in a
            // comma-delimited ExecUser value: for user 12, ",12," is not found inside ",5,112,".
            var suid = $",{userId},";
            Expression<Func<WorkFlowTaskEntity, bool>> predicate = null;
            List<int> range = null;
            // First throws InvalidOperationException when no node matches, so the task's
            // ActivityId must exist in NodeDataArray.
            var activity = entity != null ? workFlow.NodeDataArray.First(e => e.Id == entity.ActivityId) :
                workFlow.NodeDataArray.First(e => e.Type == (int)WorkflowActivityType.Head);

            switch ((WorkflowTaskOperation)operation)
            {
                case WorkflowTaskOperation.FromSubmitToPaused:
                case WorkflowTaskOperation.FromSubmitToEndedflow://审批
                    // ForwardOption is tested as a bit mask, with the operation value itself as
                    // the bit. A zero AND means the activity does not offer the operation. Head
                    // activities are exempt from this test for the submit operations.
                    if ((activity.ForwardOption & operation) == 0 && activity.Type != (int)WorkflowActivityType.Head)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    // && binds tighter than ||, so this fails when the task is in neither
                    // Processing nor ProcessingPaused, or when another user deals it. With no task
                    // yet, the check is skipped.
                    if (entity != null && (entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused || entity.DealUser != userId))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                    }
                    break;
                case WorkflowTaskOperation.Handle:// 处理
                    // Unlike the submit cases, Handle needs an existing task and refuses the Head
                    // activity even when ForwardOption allows it.
                    if (entity == null || activity.Type == (int)WorkflowActivityType.Head || (activity.ForwardOption & operation) == 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    if ((entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused || entity.DealUser != userId))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                    }
                    break;
                case WorkflowTaskOperation.Transfer: //转办
                    if (entity == null)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    if (activity.Type == (int)WorkflowActivityType.Head || (activity.ForwardOption & operation) == 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    if (entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused || entity.DealUser != userId)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                    }
                    // Collects the ids of every Preemptive activity in the flow. If any task of
                    // this instance sits at one of them, the transfer is refused. An empty list
                    // short-circuits before the repository is queried.
                    range = workFlow.NodeDataArray.Where(e => e.DealType == (int)WorkflowActivityProcessType.Preemptive).Select(e => e.Id).ToList();
                    if (range.Any() && await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == entity.InstanceId && range.Contains(e.ActivityId)))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    break;
                case WorkflowTaskOperation.Delegate:// 委托
                    // Delegate has no Head exemption, so ForwardOption must allow it on every
                    // activity, including the Head node used when there is no task.
                    if ((activity.ForwardOption & operation) == 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    if (entity != null && (entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused || entity.DealUser != userId))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                    }
                    break;
                case WorkflowTaskOperation.Withdraw:// 退回
                    if (entity.DealUser != profile.Id)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                    }
                    // CheckConflictAsync is used here as an existence test. Withdrawing needs at
                    // least one following task (PrevId) with State 0 that is not a Return
                    // activity.
                    predicate = e => e.PrevId == entity.Id && e.State == 0 && e.ActivityType != FlowActivityTypes.Return;
                    if (!await _repository.CheckConflictAsync(predicate))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBack));
                    }
                    if (activity.DealType == (int)WorkflowActivityProcessType.Preemptive)
                    {
                        // For Preemptive activities, any following non-Return task that already
                        // has a ReportId greater than 0 blocks the withdrawal.
                        predicate = e => e.PrevId == entity.Id && e.ReportId > 0 && e.ActivityType != FlowActivityTypes.Return;
                        if (await _repository.CheckConflictAsync(predicate))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBack));
                        }
                    }
                    else if (activity.DealType == (int)WorkflowActivityProcessType.Concurrent)
                    {
                        // For Concurrent activities, only following tasks in the same fork
                        // (ForkReportId equal to this task's ReportId) whose State is no longer 0
                        // block the withdrawal.
                        predicate = e => e.PrevId == entity.Id && e.ForkReportId == entity.ReportId && e.State != 0 && e.ActivityType != FlowActivityTypes.Return;
                        if (await _repository.CheckConflictAsync(predicate))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBack));
                        }
                    }

                    // Join activities run this check regardless of DealType, so a Preemptive Join
                    // applies the same ReportId test twice.
                    if (activity.Type == FlowActivityTypes.Join)
                    {
                        predicate = e => e.PrevId == entity.Id && e.ReportId > 0 && e.ActivityType != FlowActivityTypes.Return;
                        if (await _repository.CheckConflictAsync(predicate))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBack));
                        }
                    }
                    break;
                case WorkflowTaskOperation.FromSubmitToBackward:
                case WorkflowTaskOperation.Backward: //取回
                    if (entity == null || activity.Type == (int)WorkflowActivityType.Head)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBackForHead));
                    }
                    // Backward needs the user among the task's executors and the activity's Back
                    // flag to be set.
                    if (!entity.ExecUser.Contains(suid) || !activity.Back)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    // A Processing task claimed by another user blocks it. A DealUser of 0 or less
                    // does not block.
                    if (entity.State == (int)WorkflowTaskState.Processing && entity.DealUser != profile.Id && entity.DealUser > 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBackForProcessing));
                    }
                    // Activities whose DealType is 2 are refused outright.
                    if (activity.DealType == 2)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBackForConcurrent));
                    }
                    break;
                case WorkflowTaskOperation.FromSubmitToBackhead:
                case WorkflowTaskOperation.Backhead: //重新发起
                    if (entity == null || activity.Type == (int)WorkflowActivityType.Head)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBackForHead));
                    }
                    // The same Preemptive-activity check as Transfer runs before the permission
                    // checks, so it decides the response when both would fail.
                    range = workFlow.NodeDataArray.Where(e => e.DealType == (int)WorkflowActivityProcessType.Preemptive).Select(e => e.Id).ToList();
                    if (range.Any() && await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == entity.InstanceId && range.Contains(e.ActivityId)))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
                    }
                    if (!entity.ExecUser.Contains(suid) || !activity.BackStart)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermissionForBack));
                    }
                    if (entity.State == (int)WorkflowTaskState.Processing && entity.DealUser != profile.Id && entity.DealUser > 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotBackForProcessing));
                    }
                    break;
                // Operation values outside the listed cases produce BadRequest rather than
                // Conflict.
                default:
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            return null; // task operation valid!
        }

        /// <summary>
        /// Rolls a task back one step. It returns (false, null, tail) without changes for Or
        /// activities, otherwise (true, the task returned by the repository, tail). The follow-up
        /// work is chained onto tail in order, and the extended chain is handed back as the third
        /// item for the caller to go on from.
        /// </summary>
        private async Task<(bool, WorkFlowTaskEntity, Task)> FallBackWorkflowTask(WorkFlowTaskEntity entity, WorkFlowActivityEntity activity, IWorkScope workScope, Task tail, Dictionary<int, IList<DataSheetEntity>> templateCache)
        {
            // Preemptive activities return at once: nothing is awaited or queued, and the chain is
            // handed back unchanged.
            if (activity.DealType == (int)WorkflowActivityProcessType.Preemptive)
            {
                return (false, null, tail);
            }
            var workContext = workScope.WorkContextProvider;
            // When the work context points at a different template or record, the context's record
            // is deleted first. Earlier chained work sets the context and must finish before the
            // context is compared and the delete runs, so tail is awaited beforehand. The serial
            // number refresh is then queued after the delete.
            await tail;
            if (entity.TemplateId != workContext.TemplateId || entity.ReportId != workContext.RecordId)
            {
                // The lookup uses the context's template id, not the entity's, so the sheets
                // passed to DeleteAsync belong to the record being removed.
                templateCache.TryGetValue(workContext.TemplateId, out var clearing);
                await _tableStorage.DeleteAsync(clearing, new List<int> { workContext.RecordId });
                var serialAction = _databaseService.BuildSerialNumberUpdateTask(workScope, 0);
                // Unwrap flattens the Task<Task> that ContinueWith returns, so tail completes only
                // when the serial-number task itself completes.
                tail = tail.ContinueWith(task => serialAction()).Unwrap();
            }
            // The dictionary is shared with the caller. The first rollback for a template loads
            // its sheets, and later calls with the same TemplateId reuse them.
            if (!templateCache.TryGetValue(entity.TemplateId, out var currentTemplate))
            {
                currentTemplate = await GetTemplateSheetAndFields(e => e.Owner == entity.TemplateId);
                templateCache[entity.TemplateId] = currentTemplate;
            }

            // The configuration runs when the chain reaches this point, not now. With default
            // ContinueWith options it runs even if an earlier step faulted. It points the context
            // at the entity's template and record with BeforeRollback timing.
            tail = tail.ContinueWith(task =>
            {
                workScope.WorkContextProvider.Config(p =>
                {
                    p.DataSheets = currentTemplate;
                    p.ActivityId = activity.Id;
                    p.TemplateId = entity.TemplateId;
                    p.RecordId = entity.ReportId;
                    p.Timing = (int)ApplyTiming.BeforeRollback;
                    p.FakeId = 0;
                    p.Formulas = null;
                });
            });

            // The update action is built now but runs only after the configuration step queued
            // above.
            var updateAction = _databaseService.BuildUpdateTask(workScope);
            tail = tail.ContinueWith(task => updateAction()).Unwrap();

            // The repository rollback is awaited directly and is not part of the chain, so it can
            // finish before the queued configuration and update steps have run.
            var targetTask = await _repository.RollbackWorkflowTask(entity);
            return (true, targetTask, tail);
        }

        /// <summary>
        /// Loads sheets matching the predicate together with their fields, with projections
        /// limiting the columns read to ids, names, table and column names and type details.
        /// </summary>
        private async Task<IList<DataSheetEntity>> GetTemplateSheetAndFields(Expression<Func<DataSheetEntity, bool>> predicate)
        {
            Expression<Func<DataSheetEntity, DataSheetEntity>> projection = e => new DataSheetEntity { Id = e.Id, Owner = e.Owner, TableName = e.TableName, Name = e.Name, Type = e.Type };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldProjection = e => new DataFieldEntity { Id = e.Id, Owner = e.Owner, Column = e.Column, Name = e.Name, BaseType = e.BaseType, FieldLength = e.FieldLength, Scale = e.Scale, PrimaryKey = e.PrimaryKey };
            return await _repository.GetTemplateSheetAndFieldsAsync(predicate, projection, fieldProjection, false);
        }

        /// <summary>
        /// Property names are fixed by JsonProperty, so renaming a C# property does not change the
        /// JSON keys code, message, taskId and recordId.
        /// </summary>
        private class WorkFlowResult
        {
            [JsonProperty("code")]
            public int Code { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
            [JsonProperty("taskId")]
            public string TaskId { get; set; }
            [JsonProperty("recordId")]
            public int RecordId { get; set; }
        }
    }
}
