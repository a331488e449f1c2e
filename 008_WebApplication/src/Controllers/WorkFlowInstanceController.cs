/*
 * Serves authenticated JSON endpoints under api/v1/workflowinstances that list workflow instances,
 * return an instance's form data, schedule and step details, and delete an instance. Each action
 * reads the caller's profile from the UserPrincipal on HttpContext.User and checks access through
 * the workflow or template repository before it loads data. Reads pass expression selectors so the
 * repositories fetch only the listed columns. Deletion walks the instance's tasks and, for each
 * distinct template and report pair, runs an update task and a serial-number task through a
 * per-request work scope, then removes the form record from table storage; after that it deletes
 * the instance, adds a system log entry and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using WebApplication.Models;
using WebApplication.Filters;
using Renvevio.Resources;
using Newtonsoft.Json.Linq;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action casts HttpContext.User to UserPrincipal, so the Bearer authentication must
    /// supply that type; any other principal makes the cast throw InvalidCastException.
    /// </summary>
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiController]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/workflowinstances")]
    public class WorkFlowInstanceController : Controller
    {
        private readonly ILogger _logger;
        private readonly IWorkFlowRepository _repository;
        private readonly IMapper _mapper;
        private readonly ITemplateRepository _templateRepository;
        private readonly IDatabaseService _databaseService;
        private readonly ICurrentDbConnection _connection;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly ITableStorage _tableStorage;

        public WorkFlowInstanceController(ILogger<WorkFlowInstanceController> logger,
            IWorkFlowRepository repository,
            IMapper mapper,
            ITemplateRepository templateRepository,
            ITableStorage tableStorage,
            IDatabaseService databaseService,
            ICurrentDbConnection connection,
            IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _repository = repository;
            _mapper = mapper;
            _templateRepository = templateRepository;
            _tableStorage = tableStorage;
            _databaseService = databaseService;
            _connection = connection;
            _stringLocalizer = stringLocalizer;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] Renvevio.Request.WorkflowInstancePagingRequest request)
        {
            // Uid is overwritten with the caller's id, so any Uid sent in the query string is
            // ignored.
            var context = ((UserPrincipal)HttpContext.User).Profile;
            request.Uid = context.Id;
            var entities = await _repository.GetWorkflowInstanceList(request);
            var resources = _mapper.Map<IList<WorkFlowInstanceResource>>(entities);
            // Paging data is read from the entity list and written to a response header, while the
            // body holds only the mapped resources.
            Response.Headers.AddXPagination(entities);
            return Ok(resources);
        }

        [HttpGet("{id}/form", Name = "GetWorkflowInstanceForm")]
        public async Task<IActionResult> GetWorkflowInstanceForm(string id)
        {
            // A non-Guid id returns 400 before any repository call.
            if (!Guid.TryParse(id, out _)) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
    
            var instance = await _repository.GetWorkFlowInstance(id);
            if (instance == null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowInstance));

            // This projection keeps only TemplateId and ReportId, so the task query loads just
            // those two columns.
            System.Linq.Expressions.Expression<Func<WorkFlowTaskEntity, WorkFlowTaskEntity>> getTemplateIdFoo = e => new WorkFlowTaskEntity
            {
                TemplateId = e.TemplateId,
                ReportId = e.ReportId
            };
            var actions = await _repository.GetWorkflowTasks(id, getTemplateIdFoo);
            // Only the first task's values are used; when the instance has no tasks, both values
            // are 0.
            var templateId = actions.Select(e => e.TemplateId).FirstOrDefault();
            var reportId = actions.Select(e => e.ReportId).FirstOrDefault();

            //has permission view this template?
            var context = ((UserPrincipal)HttpContext.User).Profile;   
            // Any non-zero result counts as a denial and returns 409 Conflict; only 0 lets the
            // caller continue.
            var r = await _templateRepository.ValidatePermission(context.Id, 4, templateId);
            if(r != 0) return Conflict(_stringLocalizer.GetString(LoggingEvents.ViewByPermissionConflict, CoreString.WorkFlow));                                      

            System.Linq.Expressions.Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName
            };
            System.Linq.Expressions.Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Column = e.Column,
            };
            var sheets = await _templateRepository.GetTemplateSheetAndFields(e => e.Owner == templateId, sheetSelector, fieldSelector, false); 
            // At least one loaded sheet must have Type 0; otherwise the request ends with 409
            // before table storage is read.
            if(sheets.Count(e => e.Type == 0) <= 0) return Conflict(_stringLocalizer.GetString(LoggingEvents.SheetMissError));

            // Table storage builds the form data from the selected sheets and the report id; a
            // null result returns 404.
            object formdata = await _tableStorage.GetFormDataAsync(sheets, reportId);
            if(formdata == null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Sheet));

            //serialization datetime, prevent to Zulu format  
            var setting = new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.None,
                DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm",
            };
            // The body is serialized by hand here rather than by the MVC formatter, so the content
            // type is set on the response first to keep it labeled as JSON.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(formdata, setting));
        }

        //fetch workflow schedule
        [HttpGet("{id}/schedule", Name = "GetWorkflowInstanceSchedule")]
        public async Task<IActionResult> GetWorkflowInstanceSchedule(string id, [FromQuery] Renvevio.Request.WorkflowInstancePagingRequest request)
        {
            if (!Guid.TryParse(id, out _)) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            //has permission view this workflow?
            var context = ((UserPrincipal)HttpContext.User).Profile;
            // The id is wrapped in commas so that Contains matches a whole id inside ExecUser. For
            // example, user 12 gives ",12,", which does not match ",112,".
            string suid = $",{context.Id},";
            // Administrators skip the task check; other callers pass only if some task of this
            // instance lists them in ExecUser. A false result returns 409.
            var r = await _repository.CheckAdministratorPermissionAsync(context.Id);
            if(!r) r = await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == id && e.ExecUser.Contains(suid));
            if(!r) return Conflict(_stringLocalizer.GetString(LoggingEvents.ViewByPermissionConflict, CoreString.WorkFlow)); 

            var instance = await _repository.GetWorkFlowInstance(id);
            if (instance == null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowInstance));

            // Unfinished steps are the instance's tasks in any state other than Finished, while
            // the schedule covers all of its tasks.
            var unfinisehd = await _repository.GetWorkflowStep(e => e.InstanceId == instance.Id && e.State != (int)WorkflowTaskState.Finished);
            var entities = await _repository.GetWorkflowSchedule(e => e.InstanceId == instance.Id);
            var resources = _mapper.Map<IList<WorkFlowTaskLogResource>>(entities);           
            // The response combines the owning workflow id, the instance id, the unfinished steps
            // and the mapped schedule under fixed keys.
            var result = new Dictionary<string, object>
            {
                ["workflowId"] = instance.Owner,
                ["instanceId"] = instance.Id,
                ["unfinished"] = unfinisehd,
                ["schedule"] = resources
            };          
            return Ok(result); 
        }

        /// <summary>
        /// This route does not check that id is a Guid; a malformed id simply matches no task, so a
        /// non-administrator gets 409.
        /// </summary>
        [HttpGet("{id}/{step}/info")]
        public async Task<IActionResult> GetDynamicActivityInfo(string id, int step)
        {
            //has permission view this workflow?
            var context = ((UserPrincipal)HttpContext.User).Profile;
            string suid = $",{context.Id},";
            var r = await _repository.CheckAdministratorPermissionAsync(context.Id);
            if(!r) r = await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => e.InstanceId == id && e.ExecUser.Contains(suid));
            if(!r) return Conflict(_stringLocalizer.GetString(LoggingEvents.ViewByPermissionConflict, CoreString.WorkFlow));
            // Returns info only for tasks at the given activity step that are not Finished.
            var result = await _repository.GetWorkflowStepInfoAsync(e => e.InstanceId == id && e.ActivityId == step && e.State != (int)WorkflowTaskState.Finished);
            return Ok(result);
        }

        /// <summary>
        /// The work scope is resolved from the service container for this call only and is disposed
        /// once the form records are processed.
        /// </summary>
        [HttpDelete("{id}", Name = "DeleteWorkflowInstance")]
        public async Task<IActionResult> DeleteWorkflowInstance(string id, [FromServices] IWorkScope workScope)
        {
            var entity = await _repository.GetWorkFlowInstance(id);
            if (entity == null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowInstance));
            System.Linq.Expressions.Expression<Func<WorkFlowTaskEntity, WorkFlowTaskEntity>> selectFoo = e=> new WorkFlowTaskEntity
            {
                Id = e.Id,
                State = e.State,
                ActivityType = e.ActivityType,
                TemplateId = e.TemplateId,
                ReportId = e.ReportId,
                ActivityId = e.ActivityId,
                CreateDate = e.CreateDate,
                CreateUser = e.CreateUser,
                DealUser = e.DealUser
            };
            var workflowTasks = await _repository.GetWorkflowTasks(id, selectFoo); 
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // This list may hold duplicate or zero template ids; it is used only as a Contains
            // filter in the sheet query below.
            var templates = workflowTasks.Select(e => e.TemplateId).ToList();
            // A non-administrator may delete only if some task is either a Head activity they
            // created that is still Pending or ProcessingPaused, or a Finished task they dealt
            // with at an activity whose Delete flag is set.
            if(!await _repository.CheckAdministratorPermissionAsync(profile.Id))
            {
                System.Linq.Expressions.Expression<Func<WorkFlowActivityEntity, WorkFlowActivityEntity>> activitySelector = e => new WorkFlowActivityEntity
                {
                    Id = e.Id,
                    Delete = e.Delete
                };  
                var workflowActivities = await _repository.GetWorkflowActivities(entity.Owner, activitySelector); 
                // These are the ids of the workflow's activities that have Delete set.
                var first = workflowActivities.Where(e => e.Delete).Select(e => e.Id).ToList();
                if(!workflowTasks.Any(t => (t.CreateUser == profile.Id && t.ActivityType == (int)WorkflowActivityType.Head && (t.State == (int)WorkflowTaskState.Pending || t.State == (int)WorkflowTaskState.ProcessingPaused)) ||
                (t.State == (int)WorkflowTaskState.Finished && t.DealUser == profile.Id && first.Contains(t.ActivityId))))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteByPermissionConflict, CoreString.WorkFlowInstance));
            }      

            System.Linq.Expressions.Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelector = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };
            System.Linq.Expressions.Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelector = e => new DataFieldEntity
            {
                Id = e.Id, 
                Owner = e.Owner, 
                BaseType = e.BaseType, 
                FieldLength = e.FieldLength,
                Scale = e.Scale, 
                Column = e.Column, 
                Name = e.Name
            };
            // One query loads the sheets for every template the tasks touch; the loop below splits
            // them by owner.
            var dataSheets = await _templateRepository.GetTemplateSheetAndFields(e => templates.Contains(e.Owner), sheetSelector, fieldSelector, false); 
            // Maps each template id to the report ids already handled, so several tasks on the
            // same record trigger one update and one delete. For example, three tasks with
            // template 5 and report 9 are processed only once.
            var passed = new Dictionary<int, List<int>>();               
            // The scope gets the current connection key and the caller's profile before the two
            // actions are built from it.
            workScope.DbConnection.Key = _connection.Key;
            workScope.UserContextAccessor.Config(profile);
            var updateAction = _databaseService.BuildUpdateTask(workScope);
            var serialAction = _databaseService.BuildSerialNumberUpdateTask(workScope, 0);

            foreach(var x in workflowTasks)
            {                
                // Tasks whose template id or report id is 0 or less have no form record to remove
                // and are skipped.
                if(x.TemplateId > 0 && x.ReportId > 0)
                {
                    // If the template is new, list is null: the Add is skipped and a new list is
                    // stored. If the template is known, the report id is appended to the stored
                    // list in place.
                    if(!passed.TryGetValue(x.TemplateId, out List<int> list) || !list.Contains(x.ReportId))
                    {
                        list?.Add(x.ReportId);              
                        if(list == null) passed[x.TemplateId] = new List<int> { x.ReportId };
                        var templateId = x.TemplateId;
                        var reportId = x.ReportId;  
                        var currentDataSheets = dataSheets.Where(e => e.Owner == templateId).ToList();
                        var baseSheet = currentDataSheets.FirstOrDefault(e => e.Owner == templateId && e.Type == (int)DataSheetType.Master);
                        // A record is processed only if the template has a Master sheet and
                        // CheckReportConflict returns true for the report on that sheet.
                        bool hasRecord = baseSheet != null;
                        if(hasRecord) hasRecord = await _templateRepository.CheckReportConflict(baseSheet, reportId);
                        //check base sheet record exists!
                        if(hasRecord)
                        {               
                            //update workflow instance and log before delete business data for debug
                            //do not remove this statement!                                
                            workScope.WorkContextProvider.Config(provider =>
                            {
                                // The context describes the record about to be deleted, with
                                // timing BeforeDelete and activity 0, and it must be set before
                                // updateAction runs.
                                provider.DataSheets = currentDataSheets;
                                provider.Timing = (int)ApplyTiming.BeforeDelete;
                                provider.TemplateId = templateId;
                                provider.RecordId = reportId;
                                provider.ActivityId = 0;
                            });                                              
                            // The update action runs on the thread pool, then the serial action,
                            // then a logging step. Each ContinueWith runs whatever the earlier
                            // task's outcome was, so a failure in the update or serial task shows
                            // up only as the logged status.
                            var updateTask = Task.Run(updateAction).ContinueWith(task => serialAction()).Unwrap().ContinueWith(task =>
                            {
                                workScope.Logger?.LogInformation($"before delete workflow instance: insert->update task complete status,{task.Status}, end at utc {DateTime.UtcNow}");
                            });                                                                            
                            try
                            {
                                await updateTask;                   
                                // Form rows for this report are deleted from table storage only
                                // after the update chain has finished.
                                await _tableStorage.DeleteAsync(currentDataSheets, new List<int>{ reportId });              
                            }
                            catch(Exception e)
                            {
                                // A failure here is logged and the loop moves on, so the instance
                                // itself is still deleted.
                                _logger.LogError(e, "Async task failed before delete form data ");
                            }
                        }                
                    }    
                }          
            }
            // The scope is disposed once the record loop ends, before the instance deletion, which
            // does not use it.
            workScope.Dispose();

            // The instance deletion and the log entry are saved together by SaveAsync below.
            await _repository.DeleteWorkFlowInstance(entity);  
            //log deletion                 
            LogEntity logContext = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.WorkFlowInstance),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(logContext);                     

            // If zero rows or fewer are saved, the response is a server error, although the table
            // storage deletions above have already happened.
            if(await _repository.SaveAsync() <= 0) 
            return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.WorkFlowInstance));
            return Ok();            
        }      
    }
}
