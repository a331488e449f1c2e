/*
 * Exposes REST endpoints under api/v1/controls that read, create (fresh or copied from another
 * control), delete, replace, patch, reorder and dry-run check control entities, all behind bearer
 * authentication. Write actions mostly follow one order: an existence check through
 * CheckConflictAsync, credential validation against the entity's Owner, a name-uniqueness check
 * among the same owner's rows, parsing and SQL checks of the definition, the repository change, a
 * system log entry, then one SaveAsync. A non-positive save count becomes a server error. Failed
 * checks return either a localized message or the returned report, usually as 409 Conflict.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// The route, bearer authentication, token filter and known-exception filter declared here
    /// apply to every action below. The write actions add a DesignerFilter of their own.
    /// </summary>
    [Route("api/v1/controls")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ControlController : Controller
    {
        private readonly ILogger _logger;
        private readonly IControlRepository _repository;
        private readonly IMapper _mapper;
        /// <summary>
        /// Checks whether the calling profile holds a Template credential for an owner. A non-null
        /// result is a report that is sent back to the client as is.
        /// </summary>
        private readonly ICredentialRepository _credential;
        /// <summary>
        /// Produces the localized texts for every error response and for the Operation field of
        /// system log entries.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;

        public ControlController(ILogger<ControlController> logger, IControlRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// Ids of zero or below are rejected before any lookup. Existence is tested with a
        /// predicate, so a row with this id but ApplyTime of zero or less still gets 404.
        /// </summary>
        [HttpGet("{id}", Name = "GetControl")]
        public async Task<IActionResult> GetControl(int id, 
            [FromServices] IExpressionTreeReverseTranslator translator)
        {
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            Expression<Func<ControlEntity, bool>> expression = e => e.Id == id && e.ApplyTime > 0;
            var conflict = await _repository.CheckConflictAsync(expression);
            if (!conflict)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }
            // If the entity has an AstQuery, it is decompressed and then rebuilt through the
            // translator injected for this call only. Otherwise FormatEntityOutput prepares it
            // directly. Either way the result is mapped to ControlResource.
            var entity = await _repository.GetControlEntityAsync(id, true);
            if (entity.AstQuery != null) //解码
            {
                await _repository.DecompressControlEntityAsync(entity, 30);
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);
            }

            var resource = _mapper.Map<ControlResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// Creates a control either from the request body or, when From is positive, as a copy of
        /// an existing control loaded from the store. The copy flag decides which later checks and
        /// steps run.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> AddControl([FromBody] ControlResource controlResource)
        {
            ControlEntity entity;
            bool copy = false;
            // The cast requires the authenticated principal to be a UserPrincipal. Any other
            // principal type throws InvalidCastException here.
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            //复制
            if (controlResource.From > 0)
            {
                // The copy source is looked up by id alone, without the ApplyTime condition used
                // by GetControl.
                Expression<Func<ControlEntity, bool>> expression2 = e => e.Id == controlResource.From;
                var conflict2 = await _repository.CheckConflictAsync(expression2);
                if (!conflict2)
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.FromNotExist, CoreString.Control));
                }
                entity = await _repository.GetControlEntityAsync(controlResource.From);
                copy = true;
            }
            else
            {
                entity = _mapper.Map<ControlEntity>(controlResource);
                // Forcing Id to zero discards any id the client sent. The uniqueness check below
                // depends on this zero.
                entity.Id = 0;
            }

            //凭证
            var report = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (report != null)
            {
                return Conflict(report);
            }

            //检查唯一
            Expression<Func<ControlEntity, bool>> expression = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner && e.ApplyTime > 0;
            // The && short-circuits, so only new entities (Id 0) are checked for duplicate names.
            // Example: with From=12 the loaded entity keeps Id 12, the left side is false, and no
            // query runs.
            var conflict = entity.Id == 0 && await _repository.CheckConflictAsync(expression);
            if (conflict)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            // Only new entities go through parsing and the SQL check. A copied entity skips both,
            // and also skips compression further down.
            if (!copy)
            {
                //解码
                report = await _repository.ParseControlEntityAsync(entity);
                if (report != null)
                {
                    return Conflict(report);
                }

                //检查Sql
                report = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
                if (report != null)
                {
                    return Conflict(report);
                }
            }
           
            //保存数据
            await _repository.AddControl(entity);
            if (!copy)
            {
                await _repository.CompressControlEntityAsync(entity);
            }

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Control),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // The add, the compression and the log entry are followed by a single SaveAsync. A
            // count of zero or less is reported as a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Control));
            }

            var controlResourceToReturn = _mapper.Map<ControlResource>(entity);
            _logger.LogInformation("control {id} {name} create by {uid} {username} in {solution}", controlResourceToReturn.Id, controlResourceToReturn.Name, profile.Id, profile.Name, profile.Solution);
            // entity.Id is read after SaveAsync, so the Location header and the body carry
            // whatever id the save left on the entity.
            return CreatedAtRoute("GetControl", new { id = entity.Id}, controlResourceToReturn);
        }

        /// <summary>
        /// Deletes a live control. The order is: existence check, load, credential check against
        /// the stored owner, delete, log entry, save, then 204.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteControl(int id)
        {
            Expression<Func<ControlEntity, bool>> expression = e => e.Id == id && e.ApplyTime > 0;
            var conflict = await _repository.CheckConflictAsync(expression);
            if (!conflict)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }
            var entity = await _repository.GetControlEntityAsync(id);

            //凭证
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var report = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (report != null)
            {
                return Conflict(report);
            }

            await _repository.DeleteControl(entity);

            // The log entry reads Id and Name from the in-memory entity, which is still available
            // after DeleteControl.
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Control),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Control));
            }

            _logger.LogInformation("Control {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        /// <summary>
        /// Replaces a control entirely from the request body, with the route id overriding any id
        /// in the body.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateControl(int id, [FromBody] ControlResource controlResource)
        {
            if (controlResource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<ControlEntity>(controlResource);
            entity.Id = id;
            // Existence is matched on id plus the Owner sent in the body. A body naming a
            // different owner therefore gets 404 rather than moving the control to that owner.
            Expression<Func<ControlEntity, bool>> expression = e => e.Id == entity.Id && e.ApplyTime > 0 && e.Owner == entity.Owner;
            var conflict = await _repository.CheckConflictAsync(expression);
            if (!conflict)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }

            //凭证
            var report = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (report != null)
            {
                return Conflict(report);
            }

            // The name must be unique among the same owner's live controls, excluding this control
            // itself, so keeping the current name is allowed.
            Expression<Func<ControlEntity, bool>> expression2 = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name && e.ApplyTime > 0;
            var conflict2 = await _repository.CheckConflictAsync(expression2);
            if (conflict2)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            //解码
            report = await _repository.ParseControlEntityAsync(entity);
            if (report != null)
            {
                return Conflict(report);
            }

            //检查Sql
            report = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
            if (report != null)
            {
                return Conflict(report);
            }

            //保存数据
            await _repository.UpdateControl(entity);
            await _repository.CompressControlEntityAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Control),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));
            }

            _logger.LogInformation("Control {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        /// <summary>
        /// 编译指定命令
        /// </summary>
        /// <param name="id">指定标识</param>
        /// <returns>编译结果</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckSqlCommand(int id, [FromBody] ControlResource controlResource)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<ControlEntity>(controlResource);
            // The entity gets Id int.MaxValue, and every source and relation is given that value
            // as its Owner before parsing.
            entity.Id = int.MaxValue;
            foreach (var item in entity.Sources)
            {
                item.Owner = entity.Id;
            }
            // Relations are numbered by position, so three relations get Ids 0, 1 and 2.
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var item = entity.Relations[i];
                item.Id = i;
                item.Owner = entity.Id;
            }

            //解码
            var report = await _repository.ParseControlEntityAsync(entity);
            if (report != null)
            {
                return Conflict(report);
            }

            //检查Sql
            report = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
            if (report != null)
            {
                return Conflict(report);
            }
       
            return NoContent();
        }

        /// <summary>
        /// Changes a control's Seq. Existence is checked twice: first by id, then by id together
        /// with the Owner the request maps to.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateControlSeq(int id, [FromBody] ControlUpdateResource request)
        {
            Expression<Func<ControlEntity, bool>> expression = e => e.Id == id && e.ApplyTime > 0;
            var conflict = await _repository.CheckConflictAsync(expression);
            if (!conflict)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The route id is copied into the request before mapping, so the mapped entity carries
            // it into the owner-scoped check and the repository call.
            request.Id = id;
            var entity = _mapper.Map<ControlEntity>(request);
            Expression<Func<ControlEntity, bool>> expression3 = e => e.Id == id && e.ApplyTime > 0 && e.Owner == entity.Owner;
            if (!await _repository.CheckConflictAsync(expression3))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }

            //凭证
            var report = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (report != null)
            {
                return Conflict(report);
            }

            // The repository receives the entity and a predicate selecting the same owner's other
            // live controls. Unlike the other write actions, no system log entry is added here.
            await _repository.UpdateControlSeq(entity, e => e.Owner == entity.Owner && e.Id != entity.Id && e.ApplyTime > 0);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));
            }

            _logger.LogInformation("Control {id} {name} update Seq {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, request.Seq, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        /// <summary>
        /// Applies a JSON Patch to the editable fields of a stored control. The entity is mapped to
        /// ControlUpdateResource, patched, and mapped back onto the same tracked entity object.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}")]
        public async Task<IActionResult> PatchUpdateControl(int id, [FromBody] JsonPatchDocument<ControlUpdateResource> patchdoc)
        {
            if (patchdoc == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Only this action loads first and then tests for null, and it does not filter on
            // ApplyTime.
            var entity = await _repository.GetControlEntityAsync(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));
            }

            //凭证
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The credential is checked against the owner stored before the patch is applied.
            var report = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (report != null)
            {
                return Conflict(report);
            }

            var request = _mapper.Map<ControlUpdateResource>(entity);
            // ApplyTo is called without an error callback, so an invalid patch operation throws
            // instead of being recorded in ModelState.
            patchdoc.ApplyTo(request);
            _mapper.Map(request, entity);
            // The name check runs after patching, so renaming to a sibling's name returns 409. The
            // patch path has no parse or SQL check.
            Expression<Func<ControlEntity, bool>> expression2 = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name && e.ApplyTime > 0;
            var conflict2 = await _repository.CheckConflictAsync(expression2);
            if (conflict2)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            await _repository.PatchControl(entity);

            // The log description records State as it is after the patch.
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Control),
                Description = $"state change to {entity.State}",
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));
            }

            return NoContent();
        }
    }
}
