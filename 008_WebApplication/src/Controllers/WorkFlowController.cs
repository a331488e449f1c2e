/*
 * Serves the workflow REST endpoints under api/v1/workflows: listing, reading, creating, full and
 * partial updates, deletion, release of edit locks, permissions, and clearing of run data. Every
 * action requires a Bearer user and runs through the token and known-exception filters; the write
 * actions also pass the designer filter. Most writes follow one path: check the input, check that
 * the workflow exists, stage changes and a system log entry in the repository, then call
 * SaveAsync, where a count of zero or less becomes a server error. CheckConflictAsync is read as
 * "some row matches the predicate" and serves both as an existence test and as a name-clash test.
 * Edits are gated by ValidateWorkFlowEditState, which needs a Workflow credential held by the
 * caller; CreateWorkFlow grants one to the creator and UpdateWorkflowEditLock deletes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Models;
using WebApplication.ResourcesRequest;
using WebApplication.Filters;


namespace WebApplication.Controllers
{
    /// <summary>
    /// These class-level attributes apply to every action below, so each request is authenticated
    /// and filtered before any action code runs.
    /// </summary>
    [Route("api/v1/workflows")]
    [Produces("application/json")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WorkFlowController : Controller
    {
        /// <summary>
        /// _credential manages the per-user Workflow credentials that act as edit locks;
        /// _repository stages workflow changes until SaveAsync commits them.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IWorkFlowRepository _repository;
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public WorkFlowController(ILogger<WorkFlowController> logger, IWorkFlowRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取工作流程列表
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] WorkFlowPagingRequest request)
        {
            // With a query-bound model the request is seldom null, so the ModelState test does
            // most of the rejecting here.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            PagingResult<WorkFlowEntity> pagingResult = await _repository.GetWorkFlowList(request);
            // The whole paging result is mapped to a flat list, so the body carries only the items
            // of the page.
            IList<ShortWorkFlowResource> list = _mapper.Map<IList<ShortWorkFlowResource>>(pagingResult);
            // The paging metadata leaves through a response header instead of the body, so clients
            // must read the header to page further.
            Response.Headers.AddXPagination(pagingResult);
            return Ok(list);
        }

        /// <summary>
        /// 获取工作流程
        /// </summary>
        [HttpGet("{id}", Name = "GetWorkFlow")]
        public async Task<IActionResult> GetWorkFlow(int id,
            [FromServices] ICommandRepository command,
            [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Ids of zero or less are rejected before any query runs.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            // The existence check comes before loading the full graph, so a missing id yields 404
            // instead of a null entity reaching the loop below.
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            var entity = await _repository.GetWorkFlowById(id);
            // Only activities that have an automatic command are processed: each one goes through
            // DecompressEntityAsync and then ReverseCommandEntityAsync with the injected
            // translator before mapping. UpdateWorkFlow runs the opposite-named steps (parse,
            // check, compress) when saving.
            foreach (WorkFlowActivityEntity e in entity.NodeDataArray.Where(e => e.AutoCommand != null))
            {
                await command.DecompressEntityAsync(e.AutoCommand, 30);
                await command.ReverseCommandEntityAsync(e.AutoCommand, translator);
            }
            var resource = _mapper.Map<WorkFlowResource>(entity);
            // CategoryPath is looked up from the mapped Owner after mapping, replacing whatever
            // the mapper put there.
            resource.CategoryPath = await _repository.GetWorkFlowCategoryPath(resource.Owner);
            return Ok(resource);
        }

        /// <summary>
        /// 获取工作流程结构
        /// </summary>
        [HttpGet("{id}/structure", Name = "GetWorkFlowStructure")]
        public async Task<IActionResult> GetWorkFlowStructure(int id)
        {
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // The same predicate serves the existence check and the structure query, so both look
            // at the same row.
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            var entity = await _repository.GetWorkFlowStructureAsync(predicate);
            var resource = _mapper.Map<SimpleWorkFlowResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// 新建工作流程
        /// </summary>
        [HttpPost(Name = "CreateWorkFlow"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> CreateWorkFlow([FromBody] WorkFlowAddResource workFlow)
        {
            if (workFlow == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<WorkFlowEntity>(workFlow);
            // Server-owned fields overwrite anything the client sent: Id 0 lets the store assign
            // the key, State starts true, Version starts at 1, and creator and last modifier share
            // one user and one timestamp.
            entity.Id = 0;
            entity.State = true;
            entity.Version = 1;
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;
            entity.LastModUser = entity.CreateUser;
            entity.LastModDate = entity.CreateDate;
            // Creation stores "1" in WorkFlowChart, while UpdateWorkFlow stores an empty string.
            entity.WorkFlowChart = "1";
            // Matches any other workflow with the same name. The Id term is what lets the same
            // predicate skip the row itself in the update actions.
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(predicate))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WorkFlow));
            }
            await _repository.AddWorkFlow(entity);
            // The creator is granted a Workflow credential on the new id, which is what later lets
            // them pass ValidateWorkFlowEditState.
            await _credential.Add(profile.Id, entity.Id, CredentialType.Workflow);
            LogEntity log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.WorkFlow), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log, null);
            // SaveAsync commits the pending changes, including the staged log entry; a count of
            // zero or less is answered with a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.WorkFlow));
            }
            _logger.LogInformation("workflow {id} {name} create by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            var resource = _mapper.Map<MixTreeNodeResource>(entity);
            // The Location header points at the GetWorkFlow route for the new id, while the body
            // holds the tree-node shape, not the full resource.
            return CreatedAtRoute("GetWorkFlow", new { id = entity.Id }, resource);
        }

        /// <summary>
        /// 更新工作流程
        /// </summary>
        [HttpPut("{id}"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateWorkFlow(int id, [FromBody] WorkFlowResource request,
            [FromServices] ICommandRepository command)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // This returns 404 when the workflow is missing and 409 with the credential message
            // when the caller does not hold the edit lock. A null result means the update may go
            // on.
            IActionResult action = await ValidateWorkFlowEditState(id);
            if (action != null)
            {
                return action;
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<WorkFlowEntity>(request);
            // The route id overrides any id in the body, so the PUT always targets the addressed
            // workflow.
            entity.Id = id;
            entity.LastModDate = DateTime.Now;
            entity.LastModUser = profile.Id;
            entity.WorkFlowChart = string.Empty;
            // A node's automatic command is kept only if it has a non-empty Filter; otherwise it
            // is set to null, so the node is saved with no command.
            foreach (var activity in entity.NodeDataArray)
            {
                if (activity.AutoCommand == null || string.IsNullOrEmpty(activity.AutoCommand.Filter))
                {
                    activity.AutoCommand = null;
                    continue;
                }
                var command1 = activity.AutoCommand;
                // The command's Owner is set from the node's TemplateId on every save.
                command1.Owner = activity.TemplateId;
                // A command with Id zero or less is treated as new and gets its creator, creation
                // date and Type 2; existing commands keep their own.
                if (command1.Id <= 0)
                {
                    command1.CreateUser = profile.Id;
                    command1.CreateDate = DateTime.Now;
                    command1.Type = 2;
                }
                // The first non-blank message from parsing or from the AST check returns 409
                // before UpdateWorkFlow or SaveAsync runs, so the workflow is not written.
                string message = await command.ParseEntityAsync(command1);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return Conflict(message);
                }
                message = await command.CheckCommandEntityAstCommandAsync(command1);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return Conflict(message);
                }
                // Compression runs only after both checks pass for this command.
                await command.CompressEntityAsync(command1);
            }
            await _repository.UpdateWorkFlow(entity);
            LogEntity log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.WorkFlow), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log, null);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlow));
            }
            _logger.LogInformation("workflow {id} {name} update by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        /// <summary>
        /// 获取工作流程基本信息
        /// </summary>
        [HttpGet("{id}/attribute", Name = "GetWorkFlowAttribute")]
        public async Task<IActionResult> GetWorkFlowAttribute(int id)
        {
            // There is no id range check here; a null result from the repository is the only path
            // to 404.
            var entity = await _repository.GetWorkFlowAttribute(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            var resource = _mapper.Map<WorkFlowAttributeResource>(entity);
            resource.CategoryPath = await _repository.GetWorkFlowCategoryPath(resource.Owner);
            return Ok(resource);
        }

        /// <summary>
        /// 更新工作流程基本信息
        /// </summary>
        [HttpPut("{id}/attribute"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateWorkFlowAttribute(int id, [FromBody] WorkFlowAttributeResource resource)
        {
            if (resource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // The attribute update uses the same lock check as the full update: 404 when missing,
            // 409 when the caller lacks the credential.
            IActionResult action = await ValidateWorkFlowEditState(id);
            if (action != null)
            {
                return action;
            }
            var entity = _mapper.Map<WorkFlowEntity>(resource);
            entity.Id = id;
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            entity.LastModDate = DateTime.Now;
            entity.LastModUser = profile.Id;
            // Because the row's own id is excluded, keeping the current name passes. Example:
            // renaming workflow 5 to "A" while workflow 7 is named "A" returns 409.
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(predicate))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WorkFlow));
            }
            await _repository.UpdateWorkFlowAttribute(entity);
            LogEntity log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.WorkFlow), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log, null);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlow));
            }
            // On success the response is 201 with a location on the attribute route, and the body
            // echoes the request resource.
            return CreatedAtRoute("GetWorkFlowAttribute", new { id = entity.Id }, resource);
        }

        /// <summary>
        /// 更新工作流程部分信息(名称&位置调整)
        /// </summary>
        [HttpPatch("{id}", Name = "UpdateWorkFlow"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateWorkFlow(int id, [FromBody] JsonPatchDocument<WorkFlowUpdateResource> patchdoc)
        {
            if (patchdoc == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var entity = await _repository.GetWorkFlowById(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            // The stored entity is mapped into the patch shape and the patch is applied to that
            // copy. The copy is then compared with the entity to pick exactly one kind of change.
            var patchWorkFlow = _mapper.Map<WorkFlowUpdateResource>(entity);
            patchdoc.ApplyTo(patchWorkFlow);
            // The branches are checked in order: rename, then reorder within the same parent, then
            // move to another parent. If a patch changes both name and parent, only the rename
            // call (UpdateWorkFlowName) runs.
            if (patchWorkFlow.Name != entity.Name)
            {
                if (string.IsNullOrEmpty(patchWorkFlow.Name))
                {
                    // Clearing the name is answered with 409 EmptyConflict, not 400.
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict, CoreString.WorkFlow));
                }
                _mapper.Map(patchWorkFlow, entity);
                Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id != entity.Id && e.Name == entity.Name;
                if (await _repository.CheckConflictAsync(predicate))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WorkFlow));
                }
                await _repository.UpdateWorkFlowName(entity);
            }
            else if (patchWorkFlow.ParentId == entity.Owner && patchWorkFlow.Seq != entity.Seq)
            {
                _mapper.Map(patchWorkFlow, entity);
                await _repository.UpdateWorkFlowSeq(entity);
            }
            else if (patchWorkFlow.ParentId != entity.Owner)
            {
                // The target parent must be an existing category of Type 2, otherwise the category
                // is reported as not found.
                var node = await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == patchWorkFlow.ParentId && e.Type == 2);
                if (!node)
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
                }
                _mapper.Map(patchWorkFlow, entity);
                await _repository.UpdateWorkFlowPosition(entity);
            }
            else
            {
                // When nothing relevant changed, the current node is returned with 200 and
                // SaveAsync is not called.
                return Ok(_mapper.Map<MixTreeNodeResource>(entity));
            }
            if (await _repository.SaveAsync() <= 0)
            {
                entity = await _repository.GetWorkFlowById(id);
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WorkFlow));
            }
            var resource = _mapper.Map<MixTreeNodeResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// 工作流修改锁的释放
        /// </summary>
        [HttpPatch("{id}/editlock", Name = "UpdateWorkflowEditLock"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateWorkflowEditLock(int id, [FromBody] IList<int> list)
        {
            // A positive route id releases that single workflow and ignores the body. An id of
            // zero or less switches to the body list, which must then be non-empty.
            if (id <= 0)
            {
                if (list == null || !list.Any())
                {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
                }
            }
            var list2 = new List<int> { id };
            if (id <= 0)
            {
                list2.Clear();
                // The list is reduced to distinct positive ids. Example: [3, 3, -1, 5] becomes [3,
                // 5]; a list of only non-positive ids becomes empty, deletes nothing and still
                // returns 200.
                list2.AddRange(list.Where(e => e > 0).Distinct());
            }
            else
            {
                // Only the single-id form checks existence; ids in the list form are not checked
                // against workflows.
                Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
                var result0 = await _repository.CheckConflictAsync(predicate);
                if (!result0)
                {
                    // 取消锁定一个不存在得目标表时，认为取消锁定过程成功
                    return Ok();
                }
            }
            var now = DateTime.UtcNow;
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // 工作流没有大版本，无相关检查
            // 删除自己拥有的锁
            Expression<Func<CredentialEntity, bool>> predicate2 = e => e.UserId == profile.Id && e.Type == (int)CredentialType.Workflow && e.ExpiredDate > now && list2.Contains(e.Target);
            try
            {
                var result1 = await _credential.DeleteCredential(predicate2);
                // The debug message compares the number of ids asked for with the number of
                // credentials deleted, and the string is built only when debug logging is on.
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"User {profile.Id} release workflow credential expected num {list2.Count}, result num {result1}");
                }
            }
            catch (Exception e)
            {
                // Any failure while deleting is logged and turned into a server error with the
                // unlock message, not passed to the exception filter.
                _logger.LogError(e, "Fail to release user workflow credentials");
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UnLockError));
            }
            return Ok();
        }

        /// <summary>
        /// 删除工作流程
        /// </summary>
        [HttpDelete("{id}"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteWorkFlow(int id)
        {
            // The full entity is loaded rather than just tested for existence, so its name is
            // available for the log entry.
            var entity = await _repository.GetWorkFlowById(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            // The delete and the log entry are both staged before one SaveAsync; a count of zero
            // or less becomes a server error.
            await _repository.DeleteWorkFlow(entity);
            LogEntity log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.WorkFlow), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log, null);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.WorkFlow));
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            _logger.LogInformation("workflow {id} {name} delete by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        /// <summary>
        /// 获取流程中所有活动
        /// </summary>
        [HttpGet("{id}/activities", Name = "GetWorkflowActivities")]
        public async Task<IActionResult> GetWorkflowActivities(int id)
        {
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            // The activities are requested with null as the second argument.
            var list = await _repository.GetWorkflowActivities(id, null);
            var resource = _mapper.Map<IList<ShortWorkFlowActivityResource>>(list);
            return Ok(resource);
        }

        /// <summary>
        /// 获取工作流程权限用户列表
        /// </summary>
        [HttpGet("{id}/permissions", Name = "GetWorkflowPermission")]
        public async Task<IActionResult> GetWorkflowPermission(int id)
        {
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                // A missing workflow yields 409 here, not the 404 the other reads use.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            var list = await _repository.GetWorkFlowPermission(id);
            return Ok(list);
        }

        /// <summary>
        /// 更新工作流程权限
        /// </summary>
        [HttpPut("{id}/permissions", Name = "UpdateWorkFlowPermission"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateWorkFlowPermission(int id, [FromBody] WorkFlowPermissionUpdateRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // There is no existence or lock check before the permission update. After saving, a
            // count of zero or less returns 204, otherwise 200.
            await _repository.GrabPermissionAsync(request.Permission, id);
            LogEntity log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Permission), ObjectId = id };
            await _repository.AddSystemLog(log, null);
            if (await _repository.SaveAsync() <= 0)
            {
                return NoContent();
            }
            return Ok();
        }

        /// <summary>
        /// 清除工作流相关数据
        /// </summary>
        [HttpDelete("{id}/data"), TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteWorkFlowData(int id, 
            [FromServices] ITemplateRepository templateRepository, 
            [FromServices] ITableStorage tableStorage)
        {
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                // A missing workflow is answered with 409 carrying the name-conflict message.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WorkFlow));
            }
            // 清除数据前的是否能被编辑检查, 确保流程实例没有被编辑
            IActionResult action = await ValidateWorkFlowEditState(id);
            if (action != null)
            {
                return action;
            }

            // 0. 查询工作流 实例
            Expression<Func<WorkFlowInstanceEntity, bool>> predicate2 = e => e.Owner == id;
            // Only a null list stops here; an empty instance list goes on, and the later steps
            // then find no tasks.
            var workFlowInstances = await _repository.GetEntityListAsync(predicate2);
            if (workFlowInstances == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowInstance));
            }
            // 1. 检查特定工作流的所有实例的任务，处理中的任务不能被清除
            var instanceId = workFlowInstances.Select(e => e.Id);
            // A task with State 1 in any of these instances blocks the whole clearing with 409.
            var result0 = await _repository.CheckConflictAsync<WorkFlowTaskEntity>(e => instanceId.Contains(e.InstanceId) && e.State == 1);
            if (result0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotDeleteProcessingTask));
            }

            // 2. 查询工作流 任务列表 => 任务的模板 & 报表信息 => 判断已经删除模板&报表的数据记录id 

            Expression<Func<WorkFlowTaskEntity, WorkFlowTaskEntity>> select0 = e => new WorkFlowTaskEntity { Id = e.Id, State = e.State
                , ActivityType = e.ActivityType, TemplateId = e.TemplateId, ReportId = e.ReportId, ActivityId = e.ActivityId, CreateDate = e.CreateDate, CreateUser = e.CreateUser, DealUser = e.DealUser };
            // Maps each template id to the report ids that passed CheckReportConflict, meaning
            // their rows will be deleted.
            var passed = new Dictionary<int, List<int>>();
            var workflowTasks = await _repository.GetEntityListAsync(e => instanceId.Contains(e.InstanceId), select0);
            var templates = workflowTasks.Select(e => e.TemplateId).Distinct().ToList();
            Expression<Func<DataSheetEntity, DataSheetEntity>> select1 = e => new DataSheetEntity
            {
                Id = e.Id, Owner = e.Owner, Type = e.Type, TableName = e.TableName, Name = e.Name
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> select2 = e => new DataFieldEntity
            {
                Id = e.Id, Owner = e.Owner, BaseType = e.BaseType, FieldLength = e.FieldLength, Scale = e.Scale, Column = e.Column, Name = e.Name
            };
            // Sheets and fields are loaded for all templates used by the tasks at once, with false
            // as the last argument.
            var dataSheets = await templateRepository.GetTemplateSheetAndFields(e => templates.Contains(e.Owner), select1, select2, false);
            foreach (var item in workflowTasks)
            {
                // Only tasks that reference both a template and a report, each above zero, are
                // considered.
                if (item.TemplateId > 0 && item.ReportId > 0)
                {
                    // A template/report pair that has already passed is skipped; a pair that
                    // failed is checked again each time it appears. Example: tasks (4, 9), (4, 9),
                    // (4, 11), all passing, give passed[4] = [9, 11].
                    if (!passed.TryGetValue(item.TemplateId, out var subList) || !subList.Contains(item.ReportId))
                    {
                        // The check is run against the template's Type 0 sheet; a template without
                        // one adds nothing.
                        var sheet = dataSheets.FirstOrDefault(e => e.Owner == item.TemplateId && e.Type == 0);
                        if (sheet != null && await templateRepository.CheckReportConflict(sheet, item.ReportId))
                        {
                            if (subList != null)
                            {
                                subList.Add(item.ReportId);
                            }
                            else
                            {
                                passed[item.TemplateId] = new List<int> { item.ReportId };
                            }
                        }
                    }
                }
            }

            // 3. 刪除报表数据列表
            foreach (var pair in passed)
            {
                var dataSheet0 = pair.Key;
                var subList = pair.Value;
                // Every sheet of the template, of any type, is passed to DeleteAsync along with
                // that template's passing report ids.
                var dataSheet1 = dataSheets.Where(e => e.Owner == dataSheet0).ToList();
                await tableStorage.DeleteAsync(dataSheet1, subList);
            }

            // 4. 查询工作流 实例信息 & 清除实例相关内容
            await _repository.DeleteWorkFlowDataAsync(workFlowInstances);
            await _repository.SaveAsync();
            return Ok();
        }

        /// <summary>
        /// Returns null when the workflow exists and the caller may edit it, otherwise the error
        /// result that the calling action returns as is.
        /// </summary>
        [NonAction]
        private async Task<IActionResult> ValidateWorkFlowEditState(int id)
        {
            Expression<Func<WorkFlowEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // Validate 工作流没有大版本 只有编辑者是固定的
            string message = await _credential.Validate(profile.Id, id, CredentialType.Workflow, TimeSpan.Zero);
            // Validate signals success with null; any message means the caller lacks a usable
            // credential and becomes a 409.
            if (message != null)
            {
                return Conflict(message);
            }
            return null;
        }
    }
}
