/*
 * Handles a PUT request that moves one workflow task through a read, reply or carbon-copy-read
 * action for the signed-in user. The action text is parsed and limited to those three values, then
 * the task is loaded with tracking so that later field changes are picked up by the final save.
 * Each case checks the task's state and who owns it, then changes state, handler and dates.
 * Carbon-copy reads also load the activity and write a task log entry. A single SaveAsync at the
 * end commits the tracked changes, and a zero result is reported as a conflict.
 */
using Renvevio.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using WebApplication.Filters;
using Quartz;
using WebApplication.Models;
using WorkApplication.Application.WorkFlow;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 工作流任务
    /// </summary>
    public partial class WorkFlowTaskController : Controller
    {
        /// <summary>
        /// 工作流任务处理 Read/Reply/CarbonCopyRead
        /// </summary>
        [HttpPut("{id}/action")]
        public async Task<IActionResult> Action(string id, string action)
        {
            // Parsing ignores case, so "workflowread" is accepted. Any other enum value, or text
            // that does not parse, gets a bad request before the database is touched.
            if (Enum.TryParse(action, true, out WorkflowTaskAction processAction) == false || (processAction != WorkflowTaskAction.WorkflowRead && processAction != WorkflowTaskAction.WorkflowReply && processAction != WorkflowTaskAction.WorkflowCarbonCopyRead))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var profile = (UserPrincipal)HttpContext.User;
            // The entity is loaded with tracking: true because its fields are changed below and
            // only persisted by the SaveAsync call at the end.
            var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id, tracking: true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
            }

            switch (processAction)
            {
                case WorkflowTaskAction.WorkflowRead:
                    // Reading is allowed only while the task is still open: pending, processing or
                    // paused.
                    if (entity.State != (int)WorkflowTaskState.Pending && entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskHaveCompleted));
                    }

                    // ExecUser holds comma-separated user ids. For example, with "3,7", user 7 may
                    // claim the pending task and user 5 is refused. An exact element match is
                    // used, so "17" does not match "7".
                    if (entity.State == (int)WorkflowTaskState.Pending && (entity.ExecUser == null || entity.ExecUser.Split(',').Contains(profile.Profile.Id.ToString()) == false))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotInPending));
                    }

                    if (entity.State == (int)WorkflowTaskState.Processing || entity.State == (int)WorkflowTaskState.ProcessingPaused)
                    {
                        // A DealUser of 0 means no handler is set, so anyone may take over.
                        // Otherwise only the current handler may read again.
                        if (entity.DealUser != 0 && entity.DealUser != profile.Profile.Id)
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskIsHandleByOthers));
                        }
                    }

                    // A paused task keeps its state and handler, and only DealDate is refreshed.
                    // Any other allowed state becomes processing and is owned by the caller.
                    if (entity.State != (int)WorkflowTaskState.ProcessingPaused)
                    {
                        entity.State = (int)WorkflowTaskState.Processing;
                        entity.DealUser = profile.Profile.Id;
                    }

                    entity.DealDate = DateTime.Now;
                    break;
                case WorkflowTaskAction.WorkflowReply:
                    // Replying needs the task to be processing or paused and claimed by the
                    // caller. A DealUser of 0 is refused even though it cannot equal a real
                    // profile id.
                    if ((entity.State != (int)WorkflowTaskState.Processing && entity.State != (int)WorkflowTaskState.ProcessingPaused) || (entity.DealUser != profile.Profile.Id || entity.DealUser == 0))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotInHandle));
                    }

                    // The caller's report credentials for this task's report are removed before
                    // the task is released.
                    await _credentialRepository.DeleteAsync(e => e.Type == (int)CredentialType.Report && e.Target == entity.ReportId && e.UserId == profile.Profile.Id);

                    // reset tasks
                    if (entity.State != (int)WorkflowTaskState.ProcessingPaused)
                    {
                        // Releasing the task puts it back to pending with no handler, so any
                        // listed executor can claim it again.
                        entity.State = (int)WorkflowTaskState.Pending;
                        entity.DealUser = 0;
                    }
                    break;
                case WorkflowTaskAction.WorkflowCarbonCopyRead:
                    // Paused tasks are not accepted here, unlike the plain read case.
                    if (entity.State != (int)WorkflowTaskState.Pending && entity.State != (int)WorkflowTaskState.Processing)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskHaveCompleted));
                    }

                    if (entity.ActivityType != (int)WorkflowActivityType.CarbonCopy)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotIsCarbonCopy));
                    }

                    // This is a substring search for the formatted executor token rather than the
                    // comma split used in the read case.
                    if (entity.ExecUser == null || entity.ExecUser.IndexOf(FormatTaskExecutor(profile.Profile.Id), StringComparison.Ordinal) < 0)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNotInHandle));
                    }

                    // A carbon-copy read finishes the task at once, and the caller is recorded as
                    // the one who handled it.
                    entity.State = (int)WorkflowTaskState.Finished;
                    entity.DealUser = profile.Profile.Id;
                    entity.DealDate = DateTime.Now;

                    var activity = await _repository.GetEntityAsync<WorkFlowActivityEntity>(e => e.Id == entity.ActivityId, null, false);

                    Tuple<string, string> api_app;
                    if (activity.IsMessage == true)
                    {
                        api_app = new Tuple<string, string>("已阅", string.Empty);
                    }
                    else
                    {
                        var dt = await _repository.GetWorkFlowOpinionAsync(entity.ReportId, activity);
                        // An empty opinion table gives a null row, so both the opinion and the
                        // note become null.
                        DataRow row = dt.IsNullOrEmpty() ? null : dt.Rows[0];
                        string api = row?[(int)WorkFlowFormColumn.API].ToString();
                        string app = row?[(int)WorkFlowFormColumn.APP].ToString();
                        api_app = new Tuple<string, string>(api, app);
                    }

                    // A log row with DealType 0 for this task is reused if one exists, otherwise a
                    // new one is made. Either way it is marked DealType 1.
                    var log = await _repository.GetEntityAsync<WorkFlowTaskLogEntity>(e => e.TaskId == entity.Id && e.DealType == 0) ?? new WorkFlowTaskLogEntity();
                    log.Name = activity.Name;
                    log.ActivityId = entity.ActivityId;
                    log.TaskId = entity.Id;
                    log.InstanceId = entity.InstanceId;
                    log.DealType = 1;
                    log.DealUser = profile.Profile.Id;
                    log.DealDate = DateTime.Now;
                    log.SubmissionOpinion = api_app.Item1;
                    log.OpinionNote = api_app.Item2;
                    log.ReportId = entity.ReportId;
                    log.SubmitDate = entity.CreateDate;
                    if (activity.Type == (int)WorkflowActivityType.CarbonCopy)
                    {
                        log.Description = $"提交流程抄送任务[{activity.Name}]";
                    }

                    await _repository.AddWorkflowTaskLog(log);

                    break;
                default:
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Every change above, including the added log, is committed here. A result of zero or
            // less is treated as a failed save.
            if (await _repository.SaveAsync() <= 0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskSaveError));
            }

            return Ok();
        }
    }
}
