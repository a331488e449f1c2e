/*
 * Runs the steps of a task request against one shared context taken from _lazyContext, each step
 * reading what earlier steps stored there and writing its own results back. A step fails by
 * setting context.Error and a NotFound or Conflict result and returning, not by throwing.
 * ParseWorkflowTaskRequest fills the ids, task and activity that GetTemplateInformation needs to
 * load DataSheets, and the validation and save steps work on those sheets. AddFormData supplies
 * the RecordId that StartAsyncFormulaAction requires. ForwardCurrentTask checks the task and user,
 * then hands over to HandleWorkflowDeal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    public partial class WorkFlowTaskController : Controller
    {
        /// <summary>
        /// Loads what the request names into the context: the task (tracked) with its activity, or,
        /// without a task id, the workflow and its head activity.
        /// </summary>
        private async Task ParseWorkflowTaskRequest()
        {
            var context = _lazyContext.Value;
            var request = context.Request;

            // A task id wins over a workflow id. With neither, nothing is loaded, and the check at
            // the end fails unless the context already holds an activity.
            if (!string.IsNullOrWhiteSpace(request.Id))
            {
                var id = request.Id;
                var task = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id, null, true);
                if (task == null)
                {
                    context.Error = true;
                    context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
                    return;
                }
                context.WorkFlowTask = task;
                context.TaskId = task.Id;
                context.InstanceId = task.InstanceId;
                context.WorkflowId = task.WorkFlowId;
                context.ActivityId = task.ActivityId;
                context.TemplateId = task.TemplateId;
                // A ReportId of 0 or less means the task has no record yet, so any RecordId
                // already on the context is kept.
                if (task.ReportId > 0)
                {
                    context.RecordId = task.ReportId;
                }
                // Null when the activity row is gone, which the final check turns into NotFound.
                context.WorkFlowActivity = (await _repository.QueryWorkFlowActivities(e => e.Id == task.ActivityId)).FirstOrDefault();
            }
            else if (request.WorkflowId > 0)
            {
                var workflowId = request.WorkflowId;
                context.WorkflowId = workflowId;
                context.WorkFlow = await _repository.QueryWorkFlow(e => e.Id == workflowId);
                context.WorkFlowActivity = (await _repository.QueryWorkFlowActivities(e => e.Owner == workflowId && e.Type == (int)WorkflowActivityType.Head)).FirstOrDefault();
                context.ActivityId = context.WorkFlowActivity?.Id ?? 0;
                // The activity's template is used if positive, else the workflow's, else 0.
                // Example: activity 0 and workflow 9 give 9. A null activity makes the lifted
                // comparison false, so it falls through to the workflow.
                context.TemplateId = context.WorkFlowActivity?.TemplateId > 0 ? context.WorkFlowActivity.TemplateId : context.WorkFlow?.TemplateId ?? 0;
            }

            if (context.WorkFlowActivity == null)
            {
                context.Error = true;
                context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowActivity));
            }
        }

        /// <summary>
        /// Loads the sheets and fields of the template the task works on; a workflow without a
        /// template gets none.
        /// </summary>
        private async Task GetTemplateInformation()
        {
            var context = _lazyContext.Value;
            // Preference runs context, then task, then activity. Example: context 0, task 12 and
            // activity 7 give 12.
            var templateId = context.TemplateId > 0 ? context.TemplateId
                : context.WorkFlowTask?.TemplateId > 0 ? context.WorkFlowTask.TemplateId
                : context.WorkFlowActivity?.TemplateId ?? 0;

            // An empty list rather than null, so later loops over DataSheets, such as the
            // CurrentTemplate case of GetPridictUser, run without sheets.
            if (templateId <= 0)
            {
                context.DataSheets = new List<DataSheetEntity>();
                return;
            }

            var dataSheets = await GetTemplateSheetAndFields(e => e.Owner == templateId);
            // A positive template id with no sheets is treated as a missing template. TemplateId
            // and DataSheets are left as they were.
            if (dataSheets == null || !dataSheets.Any())
            {
                context.Error = true;
                context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
                return;
            }
            // TemplateId is stored only on success, so StartAsyncFormulaAction's TemplateId check
            // reflects a template that has sheets.
            context.TemplateId = templateId;
            context.DataSheets = dataSheets;
        }

        private Task ValidateFormData(JObject data, ValidateMode mode)
        {
            var context = _lazyContext.Value;
            // Any nonzero return counts as a failure. The method returns a completed task so it
            // can be awaited like the other steps.
            if (_dataSchemaService.ValidateJson(context.DataSheets, data, mode) != 0)
            {
                context.Error = true;
                context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.ValidateConflict));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The ticket sent with the form must be the user's valid credential for the task's record.
        /// </summary>
        private async Task ValidateFormCredential(JObject data)
        {
            var context = _lazyContext.Value;
            var profile = _accessor.UserContext;
            // The task's ReportId is preferred. Without a task, the context's RecordId is used.
            var recordId = context.WorkFlowTask?.ReportId ?? context.RecordId;
            // A null credential is passed as an empty string.
            if (!await _credentialRepository.ValidateAndRemove(profile.Id, recordId, CredentialType.Report, context.Credential ?? string.Empty))
            {
                context.Error = true;
                context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.CredentialOverdue));
            }
        }

        /// <summary>
        /// Saves the submitted form as a new record; the record id goes to the context and the task.
        /// </summary>
        private async Task AddFormData(JObject data, UserContext profile)
        {
            var context = _lazyContext.Value;
            _dataSchemaService.FixFloatZeroInFirstTableRow(context.DataSheets, data);
            var dataSet = data.ToObject<DataSet>();
            dataSet = await _formDataService.ProcessAddFormAsync(context.DataSheets, dataSet, profile, true);

            (int recordId, _, string errorText) = await _tableStorage.SaveChangesAsync(context.DataSheets, dataSet, DataRowState.Added);
            if (recordId < 0)
            {
                context.Error = true;
                context.Result = Conflict(errorText);
                return;
            }

            // FormInput is what the CurrentTemplate case of GetPridictUser reads field values
            // from.
            context.RecordId = recordId;
            context.FormInput = dataSet;
            if (context.WorkFlowTask != null)
            {
                // Changed only in memory here. ForwardCurrentTask copies this ReportId onto the
                // tracked task if the reload returns a different object.
                context.WorkFlowTask.ReportId = recordId;
            }
        }

        /// <summary>
        /// Saves the changes of the submitted form to the task's record.
        /// </summary>
        private async Task UpdateFormData(JObject data, UserContext profile)
        {
            var context = _lazyContext.Value;
            _dataSchemaService.FixFloatZeroInFirstTableRow(context.DataSheets, data);
            var dataSet = data.ToObject<DataSet>();
            dataSet = await _formDataService.ProcessUpdateFormAsync(context.DataSheets, dataSet, profile);

            (int recordId, _, string errorText) = await _tableStorage.SaveChangesAsync(context.DataSheets, dataSet, DataRowState.Added | DataRowState.Deleted | DataRowState.Modified);
            if (recordId < 0)
            {
                context.Error = true;
                context.Result = Conflict(errorText);
                return;
            }
            context.FormInput = dataSet;
        }

        /// <summary>
        /// Runs the write formulas of the template for the given timing on the context's record, in
        /// a work scope of its own.
        /// </summary>
        private async Task StartAsyncFormulaAction(int timing, int activityId, UserContext profile)
        {
            var context = _lazyContext.Value;
            // Nothing to run without both a template and a saved record, for example a workflow
            // without a template.
            if (context.TemplateId <= 0 || context.RecordId <= 0)
            {
                return;
            }

            var workScope = (IWorkScope)HttpContext.RequestServices.GetService(typeof(IWorkScope));
            try
            {
                // The scope gets this controller's connection key and user, so the formulas run
                // under the same database and profile.
                workScope.DbConnection.Key = _connection.Key;
                workScope.UserContextAccessor.Config(profile);
                workScope.WorkContextProvider.Config(provider =>
                {
                    provider.DataSheets = context.DataSheets;
                    provider.Timing = timing;
                    provider.TemplateId = context.TemplateId;
                    provider.RecordId = context.RecordId;
                    provider.ActivityId = activityId;
                    provider.FakeId = context.FakeId;
                });
                // The work built from the scope runs on the thread pool and is awaited, so the
                // step ends only after the formulas finish.
                await Task.Run(_databaseService.BuildUpdateTask(workScope));
            }
            catch (Exception e)
            {
                // A failure is only logged. context.Error is not set, so the request carries on.
                _logger.LogWarning(e, $"Workflow formula action failed, timing={timing}, templateId={context.TemplateId}, recordId={context.RecordId}");
            }
            finally
            {
                // The scope is disposed on both the success and the failure path.
                workScope.Dispose();
            }
        }

        /// <summary>
        /// Creates the head task of the instance just built, held by the user who starts it.
        /// </summary>
        private async Task BuildWorkFlowHeadTask()
        {
            var context = _lazyContext.Value;
            var instance = context.WorkFlowInstance;
            if (instance == null)
            {
                context.Error = true;
                context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowInstance));
                return;
            }

            var workflowId = instance.Owner;
            // The activity already on the context is preferred. Otherwise the head activity of the
            // instance's workflow, taken from instance.Owner, is used.
            var activity = context.WorkFlowActivity ?? (await _repository.QueryWorkFlowActivities(e => e.Owner == workflowId && e.Type == (int)WorkflowActivityType.Head)).FirstOrDefault();
            if (activity == null)
            {
                context.Error = true;
                context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowActivity));
                return;
            }

            var userId = ((WebApplication.Models.UserPrincipal)HttpContext.User).Profile.Id;
            var origin = new WorkFlowTaskEntity
            {
                InstanceId = instance.Id,
                WorkFlowId = workflowId,
                TemplateId = context.TemplateId,
                ReportId = context.RecordId,
                DealUser = userId
            };
            // The clone of an empty task at the head activity: pending, created by the user.
            var task = _repository.CreateNewWorkflowTask(origin, activity);
            // The ",id," form lets the ExecUser check in ForwardCurrentTask find the starter.
            task.ExecUser = FormatTaskExecutor(userId);
            task.DealUser = userId;

            await _repository.AddWorkflowTask(task);
            // The log keeps DealType 0, which HandleWorkflowDeal later looks up for this task and
            // reuses as its submit log.
            await _repository.AddWorkflowTaskLog(CreateLogofWorkflowTask(task, null));

            // Stored so that ForwardCurrentTask, run next on the same context, finds the new task
            // and activity.
            context.WorkFlowTask = task;
            context.WorkFlowActivity = activity;
            context.TaskId = task.Id;
            context.InstanceId = instance.Id;
            context.ActivityId = activity.Id;
            _logger.LogDebug("build workflow head task successed");
        }

        /// <summary>
        /// Submits the current task to the next step, after checking that it is open and the user's.
        /// </summary>
        private async Task ForwardCurrentTask()
        {
            var context = _lazyContext.Value;
            var profile = _accessor.UserContext;
            var task = context.WorkFlowTask;
            if (task == null || context.WorkFlowActivity == null)
            {
                context.Error = true;
                context.Result = NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
                return;
            }

            // The task must be the tracked instance, so the changes the submit makes are saved.
            var id = task.Id;
            var tracked = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id, null, true);
            // Only ReportId is carried over to the tracked copy. Other in-memory changes to the
            // old object are dropped. A null reload keeps the old object.
            if (tracked != null && !ReferenceEquals(tracked, task))
            {
                tracked.ReportId = task.ReportId;
                context.WorkFlowTask = task = tracked;
            }

            if (task.State == (int)WorkflowTaskState.Finished)
            {
                context.Error = true;
                context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.WorkflowFinished));
                return;
            }

            // The user must be the dealing user or listed in ExecUser. Example: ExecUser ",12,7,"
            // matches user 7 via ",7,". User 2 does not match, even though "12" contains a 2,
            // because of the commas.
            if (task.DealUser != profile.Id && (task.ExecUser == null || task.ExecUser.IndexOf(FormatTaskExecutor(profile.Id), StringComparison.Ordinal) < 0))
            {
                context.Error = true;
                context.Result = Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
                return;
            }

            // This fills whichever side is missing. Example: context 15 and task 0 give the task
            // 15. Context 0 and task 8 give the context 8. Two positive values stay as they are.
            if (context.RecordId > 0 && task.ReportId <= 0)
            {
                task.ReportId = context.RecordId;
            }
            else if (context.RecordId <= 0)
            {
                context.RecordId = task.ReportId;
            }

            // Loaded only when not already on the context. WorkFlowCarbonCopyAsync reads this list
            // after the submit.
            if (context.CarbonCopys == null)
            {
                await _repository.GetCarbonCopyStepsAsync(context, profile);
            }

            await HandleWorkflowDeal();
        }

        /// <summary>
        /// A new log entry of a task, still undealt; the action sets what differs.
        /// </summary>
        private WorkFlowTaskLogEntity CreateLogofWorkflowTask(WorkFlowTaskEntity task, Action<WorkFlowTaskLogEntity> configure)
        {
            var log = new WorkFlowTaskLogEntity
            {
                Name = task.Name,
                TaskId = task.Id,
                InstanceId = task.InstanceId,
                ActivityId = task.ActivityId,
                ReportId = task.ReportId,
                SubmitDate = task.CreateDate,
                DealType = 0,
                Description = $"创建流程任务[{task.Name}]"
            };
            // The callback runs after the defaults, so it can override DealType, Description and
            // the other fields.
            configure?.Invoke(log);
            return log;
        }

        /// <summary>
        /// Adds the record's reserved columns read after the form save to the result, as "r" and the
        /// column number.
        /// </summary>
        private void OnAfterExecuteWorkFlowOperationEvent(JObject result, DataTable metaData)
        {
            if (result == null || metaData == null || metaData.Rows.Count == 0)
            {
                return;
            }
            foreach (DataColumn column in metaData.Columns)
            {
                // Only the first row is read. Example: a column named 5 becomes the key "r5".
                result[$"r{column.ColumnName}"] = JToken.FromObject(metaData.Rows[0][column]);
            }
        }

        /// <summary>
        /// The handlers of a step: those the request and the activity name, else those its
        /// permission settings give.
        /// </summary>
        private async Task<List<int>> GetTaskHandlerAsync(WorkFlowActivityEntity activity, UserContext profile)
        {
            var users = await GetPridictUser(activity, profile);
            if (!users.Any())
            {
                // Stored handlers are consulted only when the prediction is empty.
                users.AddRange(await _repository.GetTaskHandlerFromStoreAsync(_lazyContext.Value.WorkFlowTask, activity));
            }
            return users;
        }

        /// <summary>
        /// Gives a copy of the task to the handlers of each carbon copy step the context holds.
        /// </summary>
        private async Task WorkFlowCarbonCopyAsync(WorkFlowActivityEntity activity, WorkFlowTaskEntity currentTask, UserContext profile)
        {
            var context = _lazyContext.Value;
            if (context.CarbonCopys == null || !context.CarbonCopys.Any())
            {
                return;
            }

            // One timestamp is shared by every copy task and its log.
            var now = DateTime.Now;
            // Repeated step ids produce a single copy each.
            foreach (var ccId in context.CarbonCopys.Distinct().ToList())
            {
                // The id must name a carbon copy activity of the same workflow. Any other id is
                // skipped.
                var ccActivity = (await _repository.QueryWorkFlowActivities(e => e.Id == ccId && e.Owner == activity.Owner && e.Type == (int)WorkflowActivityType.CarbonCopy)).FirstOrDefault();
                if (ccActivity == null)
                {
                    continue;
                }
                var handlers = await _repository.GetTaskHandlerFromStoreAsync(currentTask, ccActivity);
                if (!handlers.Any())
                {
                    continue;
                }
                var ccTask = _repository.CreateNewWorkflowTask(currentTask, ccActivity);
                ccTask.CreateUser = profile.Id;
                ccTask.CreateDate = now;
                // The context's record is preferred, with the current task's ReportId as the
                // fallback.
                ccTask.ReportId = context.RecordId > 0 ? context.RecordId : currentTask.ReportId;
                // All handlers share one task, and a DealUser of 0 leaves it undealt.
                ccTask.ExecUser = FormatTaskExecutor(handlers);
                ccTask.DealUser = 0;
                ccTask.DealDate = null;
                await _repository.AddWorkflowTask(ccTask);
                await _repository.AddWorkflowTaskLog(CreateLogofWorkflowTask(ccTask, entry =>
                {
                    entry.DealUser = profile.Id;
                    entry.DealDate = now;
                    entry.Description = $"抄送流程任务[{ccActivity.Name}]";
                }));
                // When NotifyUser is null, the handlers are not added to any notice list.
                context.NotifyUser?.AddRange(handlers);
            }
        }

        /// <summary>
        /// Executors are stored as ",id1,id2,", so ",id," finds one as a whole entry.
        /// </summary>
        private static string FormatTaskExecutor(int userId)
        {
            return $",{userId},";
        }

        private static string FormatTaskExecutor(IEnumerable<int> users)
        {
            // Example: handlers 3, 5, 3 give ",3,5,". An empty list gives ",,".
            return $",{string.Join(",", users.Distinct())},";
        }
    }
}
