/*
 * Moves a batch of workflow task ids to Processing and then forwards each one in turn through a
 * shared workflow context. Each task is checked, its template data sheets are loaded or reused,
 * its next step is resolved, its activity formulas may be run, and it is forwarded. Any task that
 * is skipped or fails is added to `taskIds`. The `finally` block sets every id in `taskIds` back
 * to Pending. The response reports total, succeeded and failed counts, where failed is the size of
 * `taskIds`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Zennemex.Renvevio;
using Renvevio.Logging;
using Renvevio.Request;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using WebApplication.Filters;
using WebApplication.Models;
using WorkApplication.Application.WorkFlow;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Task = System.Threading.Tasks.Task;

namespace WebApplication.Controllers
{
    public partial class WorkFlowTaskController : Controller
    {
        [HttpPost("batch")]
        public async Task<IActionResult> BatchProcessTask([FromServices] ITableStorage tableStorage,
            [FromBody] List<string> list, [FromServices] IWorkScope workScope)
        {
            // The injected table storage is stored in the controller field before any other work
            // in this request.
            _tableStorage = tableStorage;
            if (list == null || !list.Any())
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            List<string> taskIds = null;
            List<string> exists = null;
            var i = 0;
            var profile = ((UserPrincipal) HttpContext.User).Profile;
            try
            {
                // `taskIds` starts as the ids returned by the state change, and all of them count
                // as failed at the end. Only ids in `list` that are not returned here are
                // processed.
                taskIds = await _repository.ChangeTaskStateAsync(profile.Id, WorkflowTaskState.Processing, list);
                exists = list.Except(taskIds).ToList();
                if (!exists.Any())
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskBatchFailedWithState));

                var templates = new Dictionary<int, IList<DataSheetEntity>>();
                var context = _lazyContext.Value;
                context.Request = new WorkflowTaskRequest();
                workScope.DbConnection.Key = _connection.Key;
                workScope.UserContextAccessor.Config(profile);
                // The update task is built once from the configured work scope and reused for
                // every task in the loop.
                var task = _databaseService.BuildUpdateTask(workScope);
                for (i = 0; i < exists.Count; i++)
                {
                    var taskId = exists[i]; // Task batch proecssing unit
                    // The context is shared across iterations, so the previous task's error and
                    // result are cleared here.
                    context.Error = false;
                    context.Result = null;
                    var curTask = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == taskId);
                    // Each task is reloaded and checked again to confirm it belongs to the caller
                    // and is still in Processing.
                    if (curTask.DealUser != profile.Id || curTask.State != (int)WorkflowTaskState.Processing)
                    {
                        taskIds.Add(taskId);
                        _logger.LogInformation(
                            $"Workflow task batch action, task.id={taskId} not in {WorkflowTaskState.Processing} status");
                        continue;
                    }

                    var activity = await _repository.QueryWorkFlowActivity(e => e.Id == curTask.ActivityId);
                    if (activity == null)
                    {
                        taskIds.Add(taskId);
                        _logger.LogInformation(
                            $"Workflow task batch action, task.id={taskId} task.ActivityId={curTask.ActivityId} activity not found");
                        continue;
                    }

                    context.WorkFlowTask = curTask;
                    context.WorkFlowActivity = activity;
                    context.TemplateId = curTask.TemplateId;
                    context.RecordId = curTask.ReportId;
                    // These values are reset so that `GetNextStepAsync` fills in a fresh next step
                    // for this task.
                    context.FakeId = 0;
                    context.Request.NextId = 0;

                    // Data sheets are cached by template id. On a cache miss,
                    // `GetTemplateInformation` must fill `context.DataSheets` or set
                    // `context.Error`.
                    context.DataSheets = templates.TryGetValue(curTask.TemplateId, out var dataSheets) ? dataSheets : null;
                    if (context.DataSheets == null)
                    {
                        await GetTemplateInformation();
                        if (context.Error)
                        {
                            taskIds.Add(taskId);
                            _logger.LogInformation($"Workflow task batch action, task.id={taskId} template information not found");
                            continue;
                        }
                    }

                    // NextId can be 0 if this is the last final action
                    await _repository.GetNextStepAsync(context, profile, true);
                    // Only a Final activity may continue with `NextId` 0; any other activity needs
                    // a positive next step.
                    if (curTask.ActivityType != WorkActivityType.Final && context.Request.NextId <= 0)
                    {
                        taskIds.Add(taskId);
                        _logger.LogInformation(
                            $"Workflow task batch action, task.id={taskId} next step id cannot determined");
                        continue;
                    }

                    // The sheets are cached only after the template lookup and the next-step check
                    // have both succeeded.
                    if (!templates.ContainsKey(curTask.TemplateId))
                        templates[curTask.TemplateId] = context.DataSheets;

                    // The query is lazy, and tokens that are not positive integers are dropped.
                    // For example, "3,abc,0,7" yields 3 and 7.
                    var formula = activity.Formula?.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(e => int.TryParse(e, out var value) && value > 0 ? value : 0)
                        .Where(e => e > 0);
                    // The activity's formulas are used when there are any; otherwise the default
                    // form ids are used when the user has a workspace.
                    workScope.WorkContextProvider.Config((IWorkContextProvider x) =>
                    {
                        if (formula != null && formula.Any())
                            x.SetFormulas(context.DataSheets, formula);
                        else if (profile.UserSet.HasWorkspace)
                            x.SetFormulas(context.DataSheets, WorkContextDecorator.DefaultFormIds);
                    });
                    if (workScope.WorkContextProvider.Formulas?.Any() == true)
                    {
                        // Awaiting `WhenAny` on the single task waits for it to finish without
                        // rethrowing its exception, so a failure is detected through `IsFaulted`
                        // and the loop continues.
                        var task2 = Task.Run(task);
                        await Task.WhenAny(task2);
                        if (task2.IsFaulted)
                        {
                            taskIds.Add(taskId);
                            _logger.LogWarning(task2.Exception,
                                $"Batch update formula run into exception, " +
                                $"templateId={curTask.TemplateId}, recordId={curTask.ReportId}, " +
                                $"formulas={string.Join(',', workScope.WorkContextProvider.Formulas)}");
                            continue;
                        }
                    }

                    // Batch protocol comes with forwarding data sheets and carbon copy users
                    await _repository.GetCarbonCopyStepsAsync(context, profile);
                    context.Commit(ForwardCurrentTask);
                    await context.Run();
                    // Forwarding succeeds only when no error was flagged and the result is an
                    // `OkObjectResult`.
                    if (context.Error || !(context.Result is OkObjectResult))
                    {
                        taskIds.Add(taskId);
                        _logger.LogInformation(
                            $"Workflow task batch action, task.id={taskId} forward failed");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Exception thrown in BatchProcessTask");
                // `i` still points at the task that threw, so that task and every later one not
                // already listed are marked as failed.
                if (exists != null)
                    taskIds.AddRange(exists.Skip(i).Except(taskIds).ToList());
            }
            finally
            {
                if (taskIds != null && taskIds.Count > 0)
                {
                    // Every id in `taskIds`, including the ones returned by the first state
                    // change, is set back to Pending.
                    await _repository.ChangeTaskStateAsync(profile.Id, WorkflowTaskState.Pending, taskIds);
                }
            }

            var total = list.Count;
            // If the first state change threw, `taskIds` is null and the whole batch counts as
            // failed. For example, with 5 ids where 1 is returned by the first change and 1 fails
            // forwarding, 3 succeed.
            var failed = taskIds?.Count ?? total;
            var succeeded = total - failed;
            return Ok(_stringLocalizer.GetRawString(LoggingEvents.TaskBatchResult, total, succeeded, failed));
        }
    }
}
