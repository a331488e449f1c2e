/*
 * Exposes a Bearer-authenticated REST API for field condition records: reading, creating,
 * updating, deleting, reordering and dry-run checking, with each handler passing storage and
 * transformation work to the injected repository. The add, update and delete handlers follow one
 * sequence. They resolve the caller's profile from the UserPrincipal, ask the credential
 * repository whether that user may act on the record's template, and reject name clashes within
 * one owner. Add and update also parse the entity. Each then stages the change with a system log
 * entry and commits both with a single SaveAsync call. A non-positive save count becomes a server
 * error, and the application logger records only successful saves.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Renvevio.Resources;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using WebApplication.Extensions;
using WebApplication.Filters;
using WebApplication.Models;
using Microsoft.AspNetCore.Authorization;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action requires a Bearer-authenticated caller and passes through the token and
    /// known-exception filters declared here; each non-GET action also carries the designer filter.
    /// </summary>
    [ApiController]
    [Route("api/v1/fieldconditions")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataFieldConditionController : Controller
    {
        private readonly ILogger _logger;
        private readonly IDataFieldConditionRepository _repository;
        /// <summary>
        /// Validate returns null when the user may act on the given template; any other value is
        /// sent back unchanged as the body of a 409 response.
        /// </summary>
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataFieldConditionController(
            ILogger<DataFieldConditionController> logger,
            IDataFieldConditionRepository repository,
            ICredentialRepository credential,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet("{id}", Name = "GetFieldCondition")]
        public async Task<IActionResult> GetFieldCondition(int id, [FromQuery] string fields,
            [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // The repository returns null for an unknown id, which becomes a localized 404.
            var entity = await _repository.GetFieldCondition(id);

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.DataFieldCondition));
            }

            // Entities with an AstFilter are decompressed (30 second timeout, per the inline note)
            // and then reverse-translated by the translator resolved from DI. All other entities
            // only get output formatting.
            if (entity.AstFilter != null)
            {
                await _repository.DecompressEntityAsync(entity, 30);      //超时时间30s     
                await _repository.ReverseEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);      //格式化输出
            }
            
            var resource = _mapper.Map<DataFieldConditionResource>(entity);
            // A blank or whitespace fields value returns the full resource; otherwise the mapped
            // resource is projected through ToDynamic with the requested field list.
            return string.IsNullOrWhiteSpace(fields) 
                ? Ok(resource) 
                : Ok(resource.ToDynamic<DataFieldConditionResource>(fields));
        }

        /// <summary>
        /// 添加字段检查定义项
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddFieldCondition")]
        public async Task<IActionResult> AddFieldCondition([FromBody] DataFieldConditionResource conditionResource)
        {
            // The cast throws InvalidCastException if the authenticated principal is not a
            // UserPrincipal.
            var user = ((UserPrincipal) HttpContext.User).Profile;
            var entity = _mapper.Map<DataFieldConditionEntity>(conditionResource);
            // Any id sent by the client is discarded, and the creation date is taken from the
            // server clock.
            entity.Id = 0;
            entity.CreateDate = DateTime.Now;
            // The template access check runs before any duplicate check or write, so an
            // unauthorized caller gets 409 without touching the store.
            var conflictMessage = await _credential.Validate(user.Id,entity.TemplateId, CredentialType.Template);
            if (conflictMessage != null)
            {
                return Conflict(conflictMessage);
            }
            // Matches any other record with the same Name and Owner. For example, with an existing
            // record id 5 named "A" under owner 2, adding "A" for owner 2 returns a name conflict.
            Expression<Func<DataFieldConditionEntity, bool>> predicate = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner;

            if (entity.Id == 0 && await _repository.CheckConflictAsync(predicate))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.DataFieldCondition));
            }
            
            // A non-empty parse message is returned as 409. Nothing has been staged at this point,
            // so rejecting here leaves the store untouched.
            conflictMessage = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrEmpty(conflictMessage)) return Conflict(conflictMessage);
            
            // The add and compress calls only stage the change; nothing is committed until
            // SaveAsync below.
            await _repository.AddFieldCondition(entity);
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.DataFieldCondition),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            // The log entry is staged in the same unit of work, so it is committed together with
            // the new record.
            await _repository.AddSystemLog(log,null);

            // A save count of zero or less is reported as a localized server error instead of a
            // creation.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.DataFieldCondition));
            }

            var result = _mapper.Map<DataFieldConditionResource>(entity);
            _logger.LogInformation("field condition {id} {name} create by {uid} {username} in {solution}", result.Id,result.Name,user.Id,user.Name,user.Solution);

            // Returns 201 with a Location built from the GetFieldCondition route and the entity's
            // Id.
            return CreatedAtRoute("GetFieldCondition", new {id = entity.Id}, result);
        }

        /// <summary>
        /// 删除字段检查定义
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteFieldCondition")]
        public async Task<IActionResult> DeleteFieldCondition(int id)
        {
            // Existence is tested with a predicate query before the record is loaded, giving 404
            // for unknown ids.
            Expression<Func<DataFieldConditionEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.DataFieldCondition));
            }
            var entity = await _repository.GetFieldCondition(id);
            var user = ((UserPrincipal) HttpContext.User).Profile;
            // Rights are checked against the stored record's template.
            var conflictMessage = await _credential.Validate(user.Id,entity.TemplateId, CredentialType.Template);
            if (conflictMessage != null)
            {
                return Conflict(conflictMessage);
            }
            // The delete and its log entry are staged first and then committed together by
            // SaveAsync.
            await _repository.DeleteFieldCondition(entity);
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.DataFieldCondition),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log, null);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.DataFieldCondition));
            }
            _logger.LogInformation("field condition {id} {name} delete by {uid} {username} in {solution}", entity.Id,entity.Name,user.Id,user.Name,user.Solution);
            return NoContent();
        }

        /// <summary>
        /// 设置字段检查定义
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateFieldCondition")]
        public async Task<IActionResult> UpdateFieldCondition(int id, [FromBody] DataFieldConditionResource conditionResource)
        {
            // A missing body or failed model validation returns 400 before any repository call.
            if (conditionResource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            Expression<Func<DataFieldConditionEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.DataFieldCondition));
            }
            var user = ((UserPrincipal) HttpContext.User).Profile;
            // The record is loaded and null-checked again after the existence query and before its
            // template is used.
            var stored = await _repository.GetFieldCondition(id);
            if (stored == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.DataFieldCondition));
            }
            // The caller must hold rights on the template the record currently belongs to.
            var conflictMessage = await _credential.Validate(user.Id, stored.TemplateId, CredentialType.Template);
            if (conflictMessage != null)
            {
                return Conflict(conflictMessage);
            }
            var entity = _mapper.Map<DataFieldConditionEntity>(conditionResource);
            // The route id overrides any id in the body, so the update always targets the
            // addressed record.
            entity.Id = id;
            // Moving a record to another template also requires rights on the target. For example,
            // stored template 3 and body template 7 means both 3 and 7 are validated.
            if (entity.TemplateId != stored.TemplateId)
            {
                conflictMessage = await _credential.Validate(user.Id, entity.TemplateId, CredentialType.Template);
                if (conflictMessage != null)
                {
                    return Conflict(conflictMessage);
                }
            }
            // Name uniqueness within the owner excludes the record itself, so saving it with an
            // unchanged name does not conflict.
            predicate = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(predicate))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.DataFieldCondition));
            }

            conflictMessage = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrEmpty(conflictMessage)) return Conflict(conflictMessage);

            // The update and compress steps mirror the add path and stay staged until SaveAsync.
            await _repository.UpdateFieldCondition(entity);
            await _repository.CompressEntityAsync(entity);

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.DataFieldCondition),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log, null);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.DataFieldCondition));
            }
            _logger.LogInformation("field condition {id} {name} update by {uid} {username} in {solution}", entity.Id,entity.Name,user.Id,user.Name,user.Solution);

            return NoContent();
        }

        /// <summary>
        /// 检查字段检查规则
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckSqlCommand(int id, [FromBody] DataFieldConditionResource conditionResource)
        {
            // Runs a dry check: the body is parsed and its command is checked for this user. No
            // add, update or save call is made.
            var user = ((UserPrincipal) HttpContext.User).Profile;
            var entity = _mapper.Map<DataFieldConditionEntity>(conditionResource);
            // A parse failure returns 409 before the command check runs.
            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrEmpty(message)) return Conflict(message);
            entity.Id = int.MaxValue; //伪条件
            message = await _repository.CheckFieldConditionCommand(entity, user);

            // A non-blank message from the command check is returned as 409; otherwise 204 signals
            // that the rule passed.
            return !string.IsNullOrWhiteSpace(message) ? (IActionResult)Conflict(message) : NoContent();
        }

        /// <summary>
        /// 设置字段检查定义项 seq
        /// </summary>
        [HttpPut("{id}/seq")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateFieldConditionSeq(int id, [FromBody] ShortDataFieldConditionResource request)
        {
            // The record must match both the route id and the owner in the body. A mismatched
            // owner gives the same 404 as a missing id.
            Expression<Func<DataFieldConditionEntity, bool>> predicate = e => e.Id == id && e.Owner == request.Owner;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.DataFieldCondition));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            // The route id is copied onto the request before mapping, so the mapped entity
            // addresses the stored record.
            request.Id = id;
            var entity = _mapper.Map<DataFieldConditionEntity>(request);
            var stored = await _repository.GetFieldCondition(id);
            // Access is validated against the stored record's template, not anything supplied in
            // the body.
            var conflictMessage = await _credential.Validate(user.Id, stored.TemplateId, CredentialType.Template);
            if (conflictMessage != null)
            {
                return Conflict(conflictMessage);
            }

            // Only the sequence change is staged. Unlike full updates, this path does no parsing,
            // duplicate-name check or compression.
            await _repository.UpdateFieldConditionSeq(entity);

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.DataFieldCondition),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log, null);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.DataFieldCondition));
            }
            // The logged sequence value comes from the request body.
            _logger.LogInformation("field condition {id} {name} update Seq {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, request.Seq, user.Id, user.Name, user.Solution);

            return NoContent();
        }
    }
}
