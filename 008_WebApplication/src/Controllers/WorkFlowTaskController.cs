/*
 * Serves the authenticated workflow-task API: it lists the caller's tasks, reads one task, saves
 * the form attached to a task, reports an instance's schedule, lists candidate next activities,
 * and creates or forwards tasks. Saving loads the task with tracking and strips the "ticket" and
 * "nonce" keys from the body. It then checks permission and credential, validates the JSON against
 * the template's data sheets and writes it through table storage. After that it marks the task
 * paused, saves it, and starts a background chain of serial-number, update and report tasks.
 * Creation queues steps on a lazily built WorkflowTaskContext and runs them in two Push/Commit/Run
 * phases, the second depending on what the first loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Models;
using WebApplication.Filters;
using System.Globalization;
using System.Data;
using Quartz;

namespace WebApplication.Controllers
{
    [Route("api/v1/workflowtasks")]
    [Produces("application/json")]
    [ApiController]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public partial class WorkFlowTaskController : Controller
    {
        private readonly ILogger _logger;
        private readonly IWorkFlowRepository _repository;
        private readonly IMapper _mapper;
        private readonly ICredentialRepository _credentialRepository;
        private readonly IDatabaseService _databaseService;
        private readonly ICurrentDbConnection _connection;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Built on first use inside CreateWorkflowTask with the parameterless WorkflowTaskContext
        /// constructor; the true flag makes that first construction thread-safe.
        /// </summary>
        private readonly Lazy<WorkflowTaskContext> _lazyContext;
        private readonly IUserContextAccessor _accessor;
        private readonly ILoginService _loginService;

        /// <summary>
        /// These three are not readonly because SaveWorkflowTask and CreateWorkflowTask assign them
        /// from their [FromServices] parameters before calling GetTemplateSheetAndFields or running
        /// context steps.
        /// </summary>
        private ITableStorage _tableStorage;
        private IDataSchemaService _dataSchemaService;
        private IFormDataService _formDataService;

        public WorkFlowTaskController(
            ILogger<WorkFlowTaskController> logger,
            IWorkFlowRepository repository,
            IMapper mapper,
            ICredentialRepository credentialRepository,
            IDatabaseService databaseService,
            ICurrentDbConnection connection,
            IStringLocalizer stringLocalizer,
            IUserContextAccessor accessor,
            ILoginService loginService)
        {
            _logger = logger;
            _repository = repository;
            _mapper = mapper;
            _accessor = accessor;
            _loginService = loginService;

            _credentialRepository = credentialRepository;
            _databaseService = databaseService;
            _connection = connection;

            _stringLocalizer = stringLocalizer;
            _lazyContext = new Lazy<WorkflowTaskContext>(true);
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] WorkflowTaskPagingRequest request)
        {
            // The cast throws InvalidCastException if the signed-in principal is not a
            // UserPrincipal.
            var principal = (UserPrincipal)HttpContext.User;
            UserContext currentUser = principal.Profile;

            // Uid always comes from the signed-in profile, replacing any value sent in the query
            // string.
            request.Uid = currentUser.Id;
            // Null or whitespace becomes an empty string and any other value is lower-cased
            // invariantly, so "Pending" is sent as "pending".
            request.Type = string.IsNullOrWhiteSpace(request.Type) ? string.Empty : request.Type.ToLower(CultureInfo.InvariantCulture);
            var query = await _repository.GetWorkflowTaskList(request);
            Response.Headers.AddXPagination(query);

            var collection = _mapper.Map<IList<WorkFlowTaskResource>>(query);
            return Ok(collection);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetWorkflowTask(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Loaded without tracking because this action only reads the entity.
            var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
            }
            var resource = _mapper.Map<WorkFlowTaskResource>(entity);
            return Ok(resource);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> SaveWorkflowTask(string id, [FromBody] JObject data,
            [FromServices] IDataSchemaService dataSchemaService,
            [FromServices] IFormDataService formDataService,
            [FromServices] IWorkScope workScope,
            [FromServices] ITableStorage tableStorage)
        {
            _tableStorage = tableStorage;
            _dataSchemaService = dataSchemaService;
            _formDataService = formDataService;

            if (data == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // tracking is on so the field changes made further down are written by
            // _repository.SaveAsync.
            var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id, tracking: true);

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
            }

            // A task with no report yet but a template creates a new record; otherwise it edits
            // one. ReportId 0 with TemplateId 5 gives Creation and ReportId 12 gives Modification.
            // ReportId 0 with TemplateId 0 also gives Modification, but that case is rejected by
            // the TemplateId check below.
            var mode = entity.ReportId <= 0 && entity.TemplateId > 0
                ? ValidateMode.Creation : ValidateMode.Modification;
            JToken editToken = new JValue(string.Empty);
            int fakeId = 0;

            // TryGetValue sets editToken to null when the key is absent, which is why the value is
            // read later with ?. and an empty-string fallback.
            if (data.TryGetValue("ticket", out editToken))
            {
                data.Remove("ticket");
            }

            // nonce is used only when it is an integer, so "7" as a string leaves fakeId at 0. It
            // is still removed so neither key reaches schema validation or the DataSet conversion.
            if (data.TryGetValue("nonce", out var idToken))
            {
                if (idToken.Type == JTokenType.Integer)
                    fakeId = idToken.Value<int>();
                data.Remove("nonce");
            }

            if (await _repository.QueryWorkFlowActivity(e => e.Id == entity.ActivityId) == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowActivity));
            }

            if (entity.TemplateId <= 0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskSaveReportError));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The ticket string is the credential value passed to ValidateAndRemove.
            string ip = editToken?.Value<string>() ?? string.Empty;

            // The caller passes if they are the task's DealUser or if ExecUser contains
            // FormatTaskExecutor(profile.Id) as an ordinal substring; a null ExecUser leaves only
            // the DealUser test.
            if (entity.DealUser != profile.Id && (entity.ExecUser == null || entity.ExecUser.IndexOf(FormatTaskExecutor(profile.Id), StringComparison.Ordinal) < 0))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.TaskNoPermission));
            }

            // Only edits of an existing report need the credential, and it is checked for this
            // user, report and CredentialType.Report.
            if (mode == ValidateMode.Modification &&
                !await _credentialRepository.ValidateAndRemove(profile.Id, entity.ReportId, CredentialType.Report, ip))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CredentialOverdue));
            }

            int templateId = entity.TemplateId;
            // templateId is copied into a local so the lambda captures a plain int rather than the
            // tracked entity.
            var dataSheets = await GetTemplateSheetAndFields(e => e.Owner == templateId);

            // Any non-zero result from ValidateJson counts as a validation failure.
            if (_dataSchemaService.ValidateJson(dataSheets, data, mode) != 0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.ValidateConflict));
            }

            // The work scope gets this request's connection key, user and record context so the
            // tasks built from it can run after the request returns.
            workScope.DbConnection.Key = _connection.Key;
            workScope.UserContextAccessor.Config(profile);
            workScope.WorkContextProvider.Config((IWorkContextProvider provider) =>
            {
                provider.DataSheets = dataSheets;
                provider.Timing = (int)ApplyTiming.AfterCreated;
                provider.TemplateId = templateId;
                provider.RecordId = entity.ReportId;
                provider.ActivityId = 0;
                provider.FakeId = fakeId;
            });

            // Built once and used twice: in Modification it runs before the form update, and it
            // runs again in the background chain after saving.
            Func<Task> updateAction = _databaseService.BuildUpdateTask(workScope);

            // Applied to the JSON before it is converted into a DataSet.
            _dataSchemaService.FixFloatZeroInFirstTableRow(dataSheets, data);
            DataSet dataSet = data.ToObject<DataSet>();

            if (mode == ValidateMode.Creation)
            {
                dataSet = await _formDataService.ProcessAddFormAsync(dataSheets, dataSet, profile, true);

                (int recordId, _, string errorText) = await _tableStorage.SaveChangesAsync(dataSheets, dataSet, DataRowState.Added);

                // A negative recordId signals failure and errorText becomes the 409 body.
                if (recordId < 0)
                {
                    return Conflict(errorText);
                }

                // The new record id is stored on the tracked task so SaveAsync persists the link.
                entity.ReportId = recordId;
            }
            else
            {
                await Task.Run(updateAction);
                dataSet = await _formDataService.ProcessUpdateFormAsync(dataSheets, dataSet, profile);

                (_, int rowCount, string errorText) = await _tableStorage.SaveChangesAsync(dataSheets, dataSet, DataRowState.Added | DataRowState.Deleted | DataRowState.Modified);

                // A negative rowCount across added, deleted and modified rows signals failure.
                if (rowCount < 0)
                {
                    return Conflict(errorText);
                }
            }

            entity.DealUser = profile.Id;
            entity.DealDate = DateTime.Now;
            // The task is left ProcessingPaused after a save.
            entity.State = (int)WorkflowTaskState.ProcessingPaused;

            // Zero or fewer saved rows returns a server error, but the form data has already been
            // written by table storage at this point.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlowTask));
            }

            // The shared provider moves to the AfterSaving timing and the final record id before
            // the background tasks are built from it.
            workScope.WorkContextProvider.Timing = (int)ApplyTiming.AfterSaving;
            workScope.WorkContextProvider.RecordId = entity.ReportId;

            Func<Task> serialNumberUpdateTask = _databaseService.BuildSerialNumberUpdateTask(workScope, (int)WorkflowTaskState.ProcessingPaused);
            Func<Task> reportAction = _databaseService.BuildUpdateReportNormalTask(workScope);

            // Not awaited, so the response does not wait for the chain. Each Unwrap turns the
            // continuation's Task<Task> into the inner task, and OnlyOnRanToCompletion skips later
            // steps after a fault. If the serial-number task fails, the following steps are
            // cancelled and the last continuation logs Canceled. The last continuation runs in
            // every case and disposes workScope.
            Task.Run(serialNumberUpdateTask)
                .ContinueWith((task) => updateAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                .ContinueWith((task) => reportAction(), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap()
                .ContinueWith((task) => {
                    workScope.Logger?.LogInformation($"After update form: insert->update task compelete status,{task.Status}, end at utc {DateTime.UtcNow}");
                    workScope.Dispose();
                });

            // The order of this array fixes both the columns read and the response keys built from
            // them.
            DefinedColumn[] columns = new DefinedColumn[] { DefinedColumn.Id, DefinedColumn.FillUid, DefinedColumn.FillOid, DefinedColumn.FiilDate, DefinedColumn.ModUid,
                DefinedColumn.ModDate, DefinedColumn.Workflow, DefinedColumn.Lock, DefinedColumn.State, DefinedColumn.Tag, DefinedColumn.StringTag,};

            // First throws if the template has no Master sheet.
            DataTable dataTable = await _tableStorage.GetDataAsync(dataSheets.First(e => e.Type == (int)DataSheetType.Master), columns, entity.ReportId);

            JObject response = new JObject();

            for (int i = 0; i < columns.Length; i++)
            {
                // Each key is "r" followed by the column's enum integer value, and the value is
                // read by position i from the first row, so this throws if no row comes back.
                response.Add("r" + ((int)columns[i]).ToString(), JToken.FromObject(dataTable.Rows[0][i]));
            }

            return Ok(response);
        }

        [HttpGet("{id}/schedule")]
        public async Task<IActionResult> GetWorkflowSchedule(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = await _repository.GetEntityAsync<WorkFlowTaskEntity>(e => e.Id == id);

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowTask));
            }

            // Holds the instance's steps whose state is anything other than Finished.
            var unfinisehd = await _repository.GetWorkflowStep(e => e.InstanceId == entity.InstanceId && e.State != (int)WorkflowTaskState.Finished);
            var log = await _repository.GetWorkflowSchedule(e => e.InstanceId == entity.InstanceId);
            var collection = _mapper.Map<IList<WorkFlowTaskLogResource>>(log);

            var response = new Dictionary<string, object>
            {
                ["workflowId"] = entity.WorkFlowId,
                ["instanceId"] = entity.InstanceId,
                ["unfinished"] = unfinisehd,
                ["schedule"] = collection,
            };
            return Ok(response);
        }

        [HttpPost("{id}/candidate")]
        public async Task<IActionResult> GetWorkflowCandidate(string id, [FromQuery] int workflowId, [FromBody] JObject data)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var principal = (UserPrincipal)HttpContext.User;
            UserContext currentUser = principal.Profile;

            var (currentActivity, next) = await _repository.GetNextWorkFlowActivity(id, workflowId, data, currentUser, false);
            var collection = _mapper.Map<IList<ShortWorkFlowActivityCandidateResource>>(next);

            // option falls back to 0 when no current activity is found.
            return Ok(new
            {
                data = collection,
                option = currentActivity?.ForwardOption ?? 0,
            });
        }

        [HttpPost]
        public async Task<IActionResult> CreateWorkflowTask([FromQuery] WorkflowTaskRequest request, [FromBody] JObject data,
            [FromServices] IDataSchemaService dataSchemaService,
            [FromServices] IFormDataService formDataService,
            [FromServices] ITableStorage tableStorage)
        {
            _tableStorage = tableStorage;
            _dataSchemaService = dataSchemaService;
            _formDataService = formDataService;

            // First access builds the context; both phases below share it.
            WorkflowTaskContext context = _lazyContext.Value;

            context.Request = request;
            context.Data = data;

            // Both control keys are removed before the steps run, so the form data they receive
            // holds only field values.
            if (data.TryGetValue("nonce", out var idToken))
            {
                if (idToken.Type == JTokenType.Integer)
                    context.FakeId = idToken.Value<int>();
                data.Remove("nonce");
            }

            // When the ticket key is absent, editToken is null, this branch is skipped and
            // context.Credential keeps its default.
            if (data.TryGetValue("ticket", out var editToken))
            {
                context.Credential = editToken.Value<string>();
                data.Remove("ticket");
            }

            // Only a positive RecordId is copied into the context.
            if (request.RecordId > 0)
            {
                context.RecordId = request.RecordId;
            }

            // The first phase parses the request and loads template information; the second
            // phase's choices read what it filled in, such as WorkFlowTask, WorkFlowActivity,
            // WorkflowId, TemplateId and RecordId.
            context.Push(ParseWorkflowTaskRequest);
            context.Push(GetTemplateInformation);
            context.Commit();
            await context.Run();

            if (!context.Error)
            {
                var profile = ((UserPrincipal)HttpContext.User).Profile;

                if (context.WorkFlowTask != null)
                {
                    // A task that is already Finished cannot be forwarded again.
                    if (context.WorkFlowTask.State == (int)WorkflowTaskState.Finished)
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.WorkflowFinished));

                    // A new record is created when the current activity is the head without a
                    // report yet, or a concurrent activity without a report. Any other case edits
                    // the existing record after checking the credential and running the
                    // AfterCreated formulas.
                    if ((context.WorkFlowActivity?.Type == (int)WorkflowActivityType.Head && context.WorkFlowTask.ReportId <= 0) ||
                        (context.WorkFlowActivity?.DealType == (int)WorkflowActivityProcessType.Concurrent && !(context.WorkFlowTask.ReportId > 0)))
                    {
                        context.Push(() => ValidateFormData(data, ValidateMode.Creation));
                        context.Push(() => AddFormData(data, profile));
                    }
                    else
                    {
                        context.Push(() => ValidateFormCredential(data));
                        context.Push(() => ValidateFormData(data, ValidateMode.Modification));
                        context.Push(() => StartAsyncFormulaAction((int)ApplyTiming.AfterCreated, 0, _accessor.UserContext));
                        context.Push(() => UpdateFormData(data, profile));
                    }

                    // The AfterSaving formulas and forwarding run after either branch.
                    context.Push(() => StartAsyncFormulaAction((int)ApplyTiming.AfterSaving, 0, _accessor.UserContext));
                    context.Push(ForwardCurrentTask);
                }
                else
                {
                    // With no existing task, a new instance and head task are built only for a
                    // positive WorkflowId. The form is added first only when a template exists and
                    // no record id was given. With WorkflowId 0 nothing is queued and the request
                    // ends in Ok.
                    if (context.WorkflowId > 0)
                    {
                        if (context.TemplateId > 0 && context.RecordId == 0)
                        {
                            context.Push(() => ValidateFormData(data, ValidateMode.Creation));
                            context.Push(() => AddFormData(data, profile));
                            context.Push(() => StartAsyncFormulaAction((int)ApplyTiming.AfterSaving, 0, _accessor.UserContext));
                        }

                        context.Push(BuildWorkFlowInstance);
                        context.Push(BuildWorkFlowHeadTask);
                        context.Push(ForwardCurrentTask);
                    }
                }

                context.Commit();
                await context.Run();
            }

            // A Result that is an IActionResult but not a WorkFlowResult is returned unchanged.
            if (!(context.Result is WorkFlowResult) && context.Result is IActionResult actionResult)
            {
                return actionResult;
            }

            // Any other error becomes a 409 carrying the context's Result.
            if (context.Error)
            {
                return Conflict(context.Result);
            }

            return Ok();
        }
    }
}
