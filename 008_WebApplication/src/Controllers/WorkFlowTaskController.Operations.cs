/*
 * Runs workflow task actions over HTTP. The POST checks the requested operation and can save the
 * form data sent with it. It then submits, pauses, finishes, sends back or withdraws the task. The
 * GET returns a task's transfer data as JSON, and the PUT urges a task's handlers no more than
 * once every five minutes. The POST shares state with the rest of the controller through the
 * lazily created context, which carries the request, form data, loaded workflow objects and saved
 * record. Repository SaveAsync calls write to the database, while follow-up work is chained onto
 * an unawaited task that ends by disposing the work scope.
 */
using Zennemex.Renvevio;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;

namespace WebApplication.Controllers {
	public partial class WorkFlowTaskController : Controller {

		[HttpPost("{id}")]
		public async Task<IActionResult> PostWorkflowTaskOperation(string id, [FromQuery] WorkflowTaskRequest request, [FromBody] JObject data, [FromServices] ITableStorage tableStorage, [FromServices] IDataSchemaService dataSchemaService, [FromServices] IFormDataService formDataService, [FromServices] IWorkScope workScope) {
			// The injected services are copied into fields, and the rest of this method uses them
			// through those fields.
			_tableStorage = tableStorage;
			_formDataService = formDataService;
			_dataSchemaService = dataSchemaService;
			Tuple<string, string> opinion = new Tuple<string, string>(request.Opinion, request.OpinionNote);
			// Every piece of deferred work (serial numbers, stored procedures, report updates,
			// notifications) is chained onto this task with ContinueWith and never awaited, so the
			// response can return before it finishes.
			Task tail = Task.CompletedTask;
			try {
				if (!Enum.TryParse<WorkflowTaskOperation>(request.Option, true, out var operation) || data == null) {
					return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
				}
				request.Id = id;
				request.TaskOption = (int)operation;
				// A missing or empty GUID means no task exists yet. That case is accepted only for
				// submit-to-pause and submit-to-end, which start a new flow from its start
				// activity.
				if (!Guid.TryParse(id, out var guid) || guid == Guid.Empty) {
					request.Id = string.Empty;
					if (request.TaskOption != (int)WorkflowTaskOperation.FromSubmitToPaused && request.TaskOption != (int)WorkflowTaskOperation.FromSubmitToEndedflow) {
						return BadRequest(_stringLocalizer.GetString(LoggingEvents.InvalidOperation));
					}
				}
				var context = _lazyContext.Value;
				context.Request = request;
				context.Data = data;
				// This fills the context with the task, activity and workflow that the checks
				// below read.
				await ParseWorkflowTaskRequest();
				var entity = context.WorkFlowTask;
				var activity = context.WorkFlowActivity;
				if (activity == null) {
					return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowActivity));
				}
				var workFlow = context.WorkFlow ?? await _repository.QueryWorkFlow(e => e.Id == activity.Owner);
				// This loads the workflow's full activity list, which the send-back-to-start loop
				// later uses to look up each earlier task's activity.
				workFlow.NodeDataArray = await _repository.QueryWorkFlowActivities(e => e.Owner == activity.Owner);
				var profile = ((WebApplication.Models.UserPrincipal)HttpContext.User).Profile;
				request.DealUser = profile.Id;
				// A non-null result means the operation is not allowed for this user or task
				// state, and it is returned unchanged.
				var checkResult = await CheckTaskOperation((int)operation, entity, workFlow, profile);
				if (checkResult != null) {
					return checkResult;
				}
				var datasheets = await GetTemplateSheetAndFields(e => e.Owner == activity.TemplateId);
				// The nonce and ticket are taken out before the payload is validated and turned
				// into a DataSet. The out variables keep their tokens, which later decide whether
				// the form is saved.
				if (data.TryGetValue("nonce", out JToken nonceToken)) {
					data.Remove("nonce");
				}
				if (data.TryGetValue("ticket", out JToken ticketToken)) {
					data.Remove("ticket");
				}
				var result = new WorkFlowResult();
				DefinedColumn[] columns = new DefinedColumn[] {
					DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid,
					DefinedColumn.FiilDate, DefinedColumn.ModUid, DefinedColumn.ModDate,
					DefinedColumn.Workflow, DefinedColumn.Lock, DefinedColumn.State,
					DefinedColumn.Tag, DefinedColumn.StringTag
				};
				//退回指定节点不会执行子表单的修改操作
				var skipFormAction = (WorkflowTaskOperation.FromSubmitToBackward | WorkflowTaskOperation.Backhead | WorkflowTaskOperation.FromSubmitToBackhead | WorkflowTaskOperation.Backward).HasFlag(operation) && activity.Type == (short)WorkflowActivityType.Transfer;
				// Insert applies when a start activity has no task yet, or when the task has a
				// template but no report (ReportId <= 0). Everything else, a null entity at a
				// non-start activity among them, validates as Update.
				var validMod = entity == null && activity.Type == (short)WorkflowActivityType.Head || entity?.ReportId <= 0 && entity.TemplateId > 0 ? ValidateMode.Creation : ValidateMode.Modification;
				if (skipFormAction) {
					_logger.LogInformation($"Form action skipped for transfer activity with back operation, activity.Id={activity.Id}, operation={operation}");
				}
				else if (nonceToken != null && nonceToken.Type == JTokenType.Integer || ticketToken != null && ticketToken.Type == JTokenType.String) {
					// Any nonzero error count from schema validation rejects the whole request
					// before anything is written.
					var errors = _dataSchemaService.ValidateJson(datasheets, data, validMod);
					if (errors != 0) {
						return Conflict(_stringLocalizer.GetString(LoggingEvents.ValidateConflict));
					}
					workScope.DbConnection.Key = _connection.Key;
					workScope.UserContextAccessor.Config(profile);
					workScope.WorkContextProvider.Config(provider => {
						provider.DataSheets = datasheets;
						provider.Timing = (int)ApplyTiming.AfterCreated;
						provider.TemplateId = entity?.TemplateId ?? activity.TemplateId;
						provider.RecordId = entity?.ReportId ?? default;
						provider.ActivityId = default;
						provider.FakeId = default;
					});

					_dataSchemaService.FixFloatZeroInFirstTableRow(datasheets, data);
					var dataSet = data.ToObject<DataSet>();
					var saveAction = false;
					var updateAction = _databaseService.BuildUpdateTask(workScope);
					// In the creation path, a successful save returns the new record id in Item1.
					// That id goes into the context, and the nonce value becomes the provider's
					// FakeId.
					if (validMod == ValidateMode.Creation && nonceToken != null) {
						dataSet = await _formDataService.ProcessAddFormAsync(datasheets, dataSet, profile, true);
						var saveResult = await _tableStorage.SaveChangesAsync(datasheets, dataSet, DataRowState.Added);
						// A negative Item1 signals a failed save, and Item3 carries the message
						// returned to the client.
						if (saveResult.Item1 < 0) {
							return Conflict(saveResult.Item3);
						}
						else {
							context.RecordId = saveResult.Item1;
							workScope.WorkContextProvider.FakeId = nonceToken.Value<int>();
							saveAction = true;
						}
					}
					else if (validMod == ValidateMode.Modification && ticketToken != null && entity != null) {
						await Task.Run(updateAction);
						dataSet = await _formDataService.ProcessUpdateFormAsync(datasheets, dataSet, profile);
						var saveResult = await _tableStorage.SaveChangesAsync(datasheets, dataSet, DataRowState.Added | DataRowState.Deleted | DataRowState.Modified);
						if (saveResult.Item1 < 0) {
							return Conflict(saveResult.Item3);
						}
						else {
							await _credentialRepository.DeleteCredential(profile.Id, ticketToken.Value<string>());
							saveAction = true;
						}
					}
					_logger.LogInformation($"Form operation info, saveaction={saveAction}, mod={validMod}, entity={entity}, nonce={nonceToken}, ticket={ticketToken}");
					if (saveAction) {
						// The master sheet row is reread with the fixed columns so the response
						// can include its system values. The column order must match the columns
						// array, because the values are read back by position.
						context.MetaData = await _tableStorage.GetDataAsync(datasheets.First(e => e.Type == (int)DataSheetType.Master), columns, context.RecordId);
						workScope.WorkContextProvider.Timing = (int)ApplyTiming.AfterSaving;
						workScope.WorkContextProvider.RecordId = context.RecordId;
						var serialAction = _databaseService.BuildSerialNumberUpdateTask(workScope, 2);
						var storedAction = _databaseService.BuildStoreProcedureTask(workScope, dataSet);
						var reportAction = _databaseService.BuildUpdateReportNormalTask(workScope);
						// These steps run in sequence after the response. The report update runs
						// only if the stored-procedure step completed successfully. The final
						// continuation always runs and logs the resulting status.
						tail = tail.ContinueWith(task => serialAction()).Unwrap();
						tail = tail.ContinueWith(task => updateAction()).Unwrap();
						tail = tail.ContinueWith(task => storedAction()).Unwrap();
						tail = tail.ContinueWith(task => reportAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
						tail = tail.ContinueWith(task => {
							// debug monitor task complete status
							workScope.Logger?.LogInformation($"After add|update form: insert->update task compelete status,{task.Status}, end at utc {DateTime.UtcNow}");
						});
					}
				}
				context.DataSheets = datasheets;
				// This branch covers a first submission with no task at a start activity. It
				// creates the instance and head task, then marks both finished or pauses the task.
				if (entity == null && activity.Type == (short)WorkflowActivityType.Head && (WorkflowTaskOperation.FromSubmitToPaused | WorkflowTaskOperation.FromSubmitToEndedflow).HasFlag(operation)) {
					await BuildWorkFlowInstance();
					await BuildWorkFlowHeadTask();
					var workFlowInstance = context.WorkFlowInstance;
					entity = context.WorkFlowTask;
					if (operation.HasFlag(WorkflowTaskOperation.FromSubmitToEndedflow)) {
						entity.State = (int)WorkflowTaskState.Finished;
						entity.FlowEnd = 1;
						workFlowInstance.Status = (int)WorkflowInstanceState.Finish;
						workFlowInstance.EndDate = DateTime.Now;
						result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowFinished);
					}
					else if (operation.HasFlag(WorkflowTaskOperation.FromSubmitToPaused)) {
						entity.DealUser = profile.Id;
						entity.State = (int)WorkflowTaskState.ProcessingPaused;
						result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskPaused);
					}
				}
				else if (entity != null) {
					if (operation == WorkflowTaskOperation.FromSubmitToEndedflow) {
						entity.DealUser = profile.Id;
						entity.DealDate = DateTime.Now;
						entity.State = (int)WorkflowTaskState.Finished;
						// This query is true when another unfinished task exists in the same
						// instance. For example, with two parallel tasks open, finishing one
						// leaves the instance running, and only the last one sets FlowEnd and
						// closes the instance.
						var unfinish = await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == entity.InstanceId && e.Id != entity.Id && e.State != (int)WorkflowTaskState.Finished);
						if (!unfinish) {
							entity.FlowEnd = 1;
							var target = await _repository.GetWorkFlowInstance(entity.InstanceId);
							target.Status = (int)WorkflowInstanceState.Finish;
							target.EndDate = DateTime.Now;
							result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowFinished);
						}
						else {
							result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskFinished);
						}
					}
					else if (operation == WorkflowTaskOperation.FromSubmitToPaused) {
						entity.DealUser = profile.Id;
						entity.State = (int)WorkflowTaskState.ProcessingPaused;
						result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskPaused);
					}
				}
				if (entity != null && operation == WorkflowTaskOperation.FromSubmitToEndedflow) {
					// If this task's Submission log entry exists it is reused, otherwise a new one
					// is created. Either way it is rewritten as a SubmitFinish entry.
					var taskLog = await _repository.GetEntityAsync<WorkFlowTaskLogEntity>(e => e.TaskId == entity.Id && e.DealType == (short)WorkFlowTaskLogType.Submission, null, true) ?? new WorkFlowTaskLogEntity();
					taskLog.Name = activity.Name;
					taskLog.ActivityId = activity.Id;
					taskLog.Description = $"结束流程任务[{activity.Name}]";
					taskLog.TaskId = entity.Id;
					taskLog.InstanceId = entity.InstanceId;
					taskLog.DealType = (short)WorkFlowTaskLogType.SubmitFinish;
					taskLog.DealUser = entity.DealUser;
					taskLog.DealDate = DateTime.Now;
					taskLog.SubmissionOpinion = opinion.Item1;
					taskLog.OpinionNote = opinion.Item2;
					taskLog.ReportId = entity.ReportId;
					taskLog.SubmitDate = entity.CreateDate;
					await _repository.AddWorkflowTaskLog(taskLog);
				}
				// This first save stores the state changes made above. A negative count stops the
				// request before any send-back or withdraw work.
				var saveChanges = await _repository.SaveAsync();
				if (saveChanges < 0) {
					return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlowTask));
				}
				if (entity != null) {
					// The cache starts with the sheets already loaded for this task's template and
					// is passed to every fallback call.
					var templateCache = new Dictionary<int, IList<DataSheetEntity>> { [entity.TemplateId] = datasheets };
					WorkFlowTaskEntity target = null;
					// This step resets the shared work scope to this task's template and record
					// before any later chained work.
					tail = tail.ContinueWith(task => {
						workScope.UserContextAccessor.Config(profile);
						workScope.WorkContextProvider.TemplateId = entity.TemplateId;
						workScope.WorkContextProvider.RecordId = entity.ReportId;
					});
					switch (operation) {
						case WorkflowTaskOperation.Backward:
						case WorkflowTaskOperation.FromSubmitToBackward: {
								// FallBackWorkflowTask returns whether the step back succeeded,
								// the earlier task it reached, and the extended continuation
								// chain, which replaces tail.
								var isBack = await FallBackWorkflowTask(entity, activity, workScope, tail, templateCache);
								tail = isBack.Item3;
								if (isBack.Item1) {
									target = isBack.Item2;
									result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskBackward);
								}
								_logger.LogInformation($"Task operation={operation}, from task.id={entity.Id} to task.id={target?.Id}, result={isBack.Item1}");
							}
							break;
						case WorkflowTaskOperation.Backhead:
						case WorkflowTaskOperation.FromSubmitToBackhead: {
								var isBack = await FallBackWorkflowTask(entity, activity, workScope, tail, templateCache);
								tail = isBack.Item3;
								//注：驳回到上一步操作与回退到上一步操作会有所不同，
								//当退回到上一步的环节是开始节点类型时，不再回退。
								while (isBack.Item1 && isBack.Item2 != null) {
									var prevEntity = isBack.Item2;
									var prevActivity = workFlow.NodeDataArray.FirstOrDefault(e => e.Id == prevEntity.ActivityId);
									if (prevActivity == null || prevActivity.Type == (short)WorkflowActivityType.Head) break;
									else isBack = await FallBackWorkflowTask(prevEntity, prevActivity, workScope, tail, templateCache);
									tail = isBack.Item3;
								}
								if (isBack.Item1) {
									target = isBack.Item2;
									result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskBackward);
								}
								_logger.LogInformation($"Task operation={operation}, from task.id={entity.Id} to task.id={target?.Id}, result={isBack.Item1}");
							}
							break;
						case WorkflowTaskOperation.Withdraw: {
								await _repository.RollbackWorkflowTask(entity, (int)operation);
								var taskLog = CreateLogofWorkflowTask(entity, null);
								await _repository.AddWorkflowTaskLog(taskLog);
								result.Message = _stringLocalizer.GetRawString(LoggingEvents.WorkflowTaskWithdraw);
							}
							break;
						default:
							break;
					}
					// The task that was sent back to is reopened as pending with no handler. A
					// Back log is written for the current task, and a new log is written for the
					// reopened one.
					if (target != null) {
						target.State = (int)WorkflowTaskState.Pending;
						target.CreateDate = DateTime.Now;
						target.CreateUser = profile.Id;
						target.DealDate = null;
						target.DealUser = 0;
						var taskLog = await _repository.GetEntityAsync<WorkFlowTaskLogEntity>(e => e.TaskId == entity.Id && e.DealType == (short)WorkFlowTaskLogType.Submission, null, true) ?? new WorkFlowTaskLogEntity();
						taskLog.Name = activity.Name;
						taskLog.ActivityId = activity.Id;
						taskLog.Description = $"回退流程任务[{activity.Name}]";
						taskLog.TaskId = entity.Id;
						taskLog.InstanceId = entity.InstanceId;
						taskLog.DealType = (short)WorkFlowTaskLogType.Back;
						taskLog.DealUser = profile.Id;
						taskLog.DealDate = DateTime.Now;
						taskLog.SubmissionOpinion = opinion.Item1;
						taskLog.OpinionNote = opinion.Item2;
						taskLog.ReportId = entity.ReportId;
						taskLog.SubmitDate = entity.CreateDate;
						await _repository.AddWorkflowTaskLog(taskLog);
						var newTaskLog = CreateLogofWorkflowTask(target, null);
						await _repository.AddWorkflowTaskLog(newTaskLog);
						// The handler ids are split here, but the filtering runs only when the
						// notification continuation enumerates them. For example, "3,,x,3,0,7"
						// gives 3 and 7.
						var receviver = target.ExecUser
							.Split(',', StringSplitOptions.RemoveEmptyEntries)
							.Select(e => int.TryParse(e, out var userId) && userId > 0 ? userId : 0)
							.Where(e => e > 0).Distinct();
						tail = tail.ContinueWith(task => {
							workScope.WorkContextProvider.NotifyUser.AddRange(receviver);
							workScope.SendSignalrWorkFlowNotify();
						});
					}
					// This second save stores the send-back or withdraw changes and their logs.
					var saveResult = await _repository.SaveAsync();
					if (saveResult < 0) {
						return this.ServerError(_stringLocalizer.GetString(LoggingEvents.BackServerError, CoreString.WorkFlowTask));
					}
				}
				// Each key is followed by the value at the same position in the reread master row.
				var resultObject = JObject.FromObject(result);
				if (context.MetaData != null) {
					for (var index = 0; index < columns.Length; index++) {
						// Each key is "r" followed by the numeric value of the column enum. These
						// keys are added to resultObject, which the response returns.
						resultObject.Add($"r{((int)columns[index]).ToString()}", JToken.FromObject(context.MetaData.Rows[0][index]));
					}
				}
				return Ok(resultObject);
			}
			finally {
				// This runs on every exit, including early returns and exceptions, so the work
				// scope is disposed only after all chained work has finished.
				tail = tail.ContinueWith(task => workScope.Dispose());
			}
		}

		[HttpGet("{id}/passdata")]
		public async Task<IActionResult> GetWorkflowTaskOutput(string id) {
			// CheckConflictAsync serves here as an existence test for the task id.
			if (!await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.Id == id)) {
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
			}
			var transfer = await _repository.GetWorkFlowTransferData(id) as object;
			if (transfer == null) {
				return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
			}
			// Dates are written at minute precision with slashes, and the JSON is not indented.
			// The content type is set explicitly because the serialized string is returned as raw
			// content.
			var serializeSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.None, DateFormatHandling = DateFormatHandling.IsoDateFormat, DateFormatString = "yyyy/MM/dd HH:mm" };
			Response.Headers["Content-Type"] = new Microsoft.Extensions.Primitives.StringValues("application/json; charset=utf-8");
			return Content(JsonConvert.SerializeObject(transfer, serializeSettings));
		}

		[HttpPut("{id}/urge")]
		public async Task<IActionResult> PushWorkflowTask(string id, [FromServices] INotificationHubProxy hubProxy) {
			// A task is loaded only when it has never been urged, or when LastUrge is more than 5
			// minutes ago. Otherwise, nothing is sent and the response is still Ok.
			var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id && (e.LastUrge == null || DateTime.Now.AddMinutes(-5) > e.LastUrge),
				e => new WorkFlowTaskEntity { Id = e.Id, InstanceId = e.InstanceId, LastUrge = e.LastUrge }, true);
			if (entity != null) {
				// The returned users are the ones notified, in the scope of the caller's Solution.
				var users = await _repository.PushWorkflowTaskAsync(entity);
				await _repository.SaveAsync();
				var profile = ((WebApplication.Models.UserPrincipal)HttpContext.User).Profile;
				await hubProxy.SendNewMessageNotify(profile.Solution, users);
			}
			return Ok();
		}

		/// <summary>
		/// Creates a running instance from the context's workflow, or from the workflow looked up
		/// by the context's WorkflowId when none is loaded. The lookup result is cached on the
		/// context, and the instance is left on the context even when it is null. The POST handler
		/// calls this before BuildWorkFlowHeadTask. The new instance is only added to the
		/// repository here and is written by the handler's later SaveAsync.
		/// </summary>
		private async Task BuildWorkFlowInstance() {
			var context = _lazyContext.Value;
			WorkFlowInstanceEntity instanceEntity = null;
			var workFlow = context.WorkFlow ?? await _repository.QueryWorkFlow(e => e.Id == context.WorkflowId);
			if (workFlow != null) {
				instanceEntity = new WorkFlowInstanceEntity {
					Owner = workFlow.Id,
					Seq = workFlow.Seq,
					Name = workFlow.Name, StartDate = DateTime.Now,
					StartUser = ((WebApplication.Models.UserPrincipal)HttpContext.User).Profile.Id,
					Status = (int)WorkflowInstanceState.Running,
					State = true,
					Version = workFlow.Version,
					WorkFlowChart = String.Empty,
					StartId = 0
				};
				if (workFlow != context.WorkFlow) {
					context.WorkFlow = workFlow;
				}
			}
			context.WorkFlowInstance = instanceEntity;
			if (instanceEntity != null) {
				await _repository.AddWorkFlowInstance(instanceEntity);
			}
			_logger.LogDebug("build workflow instance successed");
		}
	}

}
