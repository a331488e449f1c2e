/*
 * Serves the api/v1/constraints endpoints, which read, create, copy, change, reorder, dry-run
 * check and delete control entities. Each action looks up existence through CheckConflictAsync
 * predicates, checks the caller against the entity's Owner with ICredentialRepository.Validate,
 * stages changes and a system log entry on the repository, and then commits with SaveAsync. Writes
 * that carry query text run ParseControlEntityAsync and then CheckControlEntityAstCommandAsync
 * before storing, and CompressControlEntityAsync afterwards. Reads undo this with
 * DecompressControlEntityAsync and ReverseUpdateEntityAsync. The caller's profile comes from
 * casting HttpContext.User to UserPrincipal.
 */
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer token and passes through both type filters declared here. Most
    /// write actions also add DesignerFilterAttribute.
    /// </summary>
    [Route("api/v1/constraints")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ConstraintController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Serves both the existence queries and the staged writes. Staged changes persist only
        /// when SaveAsync runs.
        /// </summary>
        private readonly IControlRepository _repository;
        private readonly IMapper _mapper;
        /// <summary>
        /// Validate returns null when the profile may act on the given owner. Otherwise it returns
        /// a message, which each action sends back as 409 Conflict.
        /// </summary>
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;

        public ConstraintController(ILogger<ConstraintController> logger, IControlRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// The route name "GetConstraint" is what AddConstraint's CreatedAtRoute points at, so
        /// renaming it breaks the Location header on create. The translator is resolved per request
        /// through FromServices.
        /// </summary>
        [HttpGet("{id}", Name = "GetConstraint")]
        public async Task<IActionResult> GetConstraint(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Zero and negative ids get 400 before any repository query runs.
            if (id <= 0) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // Only rows with ApplyTime <= 0 count as found. A row whose ApplyTime is positive
            // returns 404 here even though it exists.
            if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == id && e.ApplyTime <= 0)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));

            var entity = await _repository.GetControlEntityAsync(id, false);

            // A non-null AstQuery means the stored form is compressed. It must be decompressed
            // before ReverseUpdateEntityAsync can translate it back, so the two calls cannot swap
            // order.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressControlEntityAsync(entity, 2);
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }
            else
            {
                // Entities without an AST only get their output formatted, with no translation.
                _repository.FormatEntityOutput(entity);
            }

            var resource = _mapper.Map<ControlResource>(entity);

            return Ok(resource);
        }


        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> AddConstraint([FromBody] ControlResource controlResource)
        {
            // Set in one of two ways: loaded from an existing control when the body names a From
            // id (copy mode), or mapped from the body otherwise.
            ControlEntity entity;
            bool copy = false;

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var error = default(string);

            // For example, From = 12 loads control 12 and sets copy. The loaded entity keeps its
            // nonzero Id, so the Id == 0 name check below does not run for copies. This existence
            // check has no ApplyTime filter.
            if (controlResource.From > 0)
            {
                if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == controlResource.From)) return NotFound(_stringLocalizer.GetString(LoggingEvents.FromNotExist, CoreString.Control));
                entity = await _repository.GetControlEntityAsync(controlResource.From, false);
                copy = true;
            }
            else
            {
                entity = _mapper.Map<ControlEntity>(controlResource);
                // The client's Id is discarded, which makes the new entity take the Id == 0 path
                // through the name-uniqueness check.
                entity.Id = 0;
            }

            // For a copy, entity.Owner is the source control's owner, so that is the owner the
            // caller is validated against.
            error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            var copyFilter = default(System.Linq.Expressions.Expression<System.Func<ControlEntity, bool>>);
            // The lambda captures entity itself. It reads Id, Name and Owner when
            // CheckConflictAsync evaluates it, not when the lambda is built.
            copyFilter = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner && e.ApplyTime <= 0;

            // A name may repeat across owners, but not among the ApplyTime <= 0 controls of one
            // owner.
            if (entity.Id == 0 && await _repository.CheckConflictAsync<ControlEntity>(copyFilter))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            // Copies skip parsing, the AST command check and later compression, so the loaded data
            // is added as it is.
            if (!copy)
            {
                error = await _repository.ParseControlEntityAsync(entity);
                if (error != null) return Conflict(error);
                error = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
                if (error != null) return Conflict(error);
            }

            // Resetting ApplyTime to 0 makes the new control match the ApplyTime <= 0 filters that
            // the get, delete, update and reorder actions use.
            entity.ApplyTime = 0;
            await _repository.AddControl(entity);

            if (!copy)
            {
                // Compression happens after AddControl but before SaveAsync, so the committed row
                // holds the compressed form.
                await _repository.CompressControlEntityAsync(entity);
            }

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Control), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            // A save that reports zero or fewer affected rows becomes a server error response, not
            // 201.
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Control));

            var result = _mapper.Map<ControlResource>(entity);

            _logger.LogInformation("control {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, profile.Id, profile.Name, profile.Solution);

            // Returns 201 with a Location built from the GetConstraint route and the Id assigned
            // to the entity.
            return CreatedAtRoute("GetConstraint", new { Id = entity.Id }, result);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteConstraint(int id)
        {
            // There is no separate id <= 0 check here. A non-positive id simply fails this lookup
            // and yields 404.
            if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == id && e.ApplyTime <= 0)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));

            var entity = await _repository.GetControlEntityAsync(id, false);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The owner to validate comes from the stored row, so the entity has to be loaded
            // before this check.
            var error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            await _repository.DeleteControl(entity);

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Control), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Control));

            _logger.LogInformation("Control {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateConstraint(int id, [FromBody] ControlResource controlResource)
        {
            // A null body or failed model binding gives 400 before any lookup.
            if (controlResource == null || !ModelState.IsValid) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<ControlEntity>(controlResource);
            // The route id overrides whatever Id the body carries.
            entity.Id = id;

            // Both the id and the body's Owner must match a stored row. A body naming a different
            // Owner gets 404, and this lookup has no ApplyTime filter.
            if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == entity.Id && e.Owner == entity.Owner)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));

            var error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            // The same per-owner name rule as create, excluding the control being updated.
            if (await _repository.CheckConflictAsync<ControlEntity>(e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name && e.ApplyTime <= 0))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            error = await _repository.ParseControlEntityAsync(entity);
            if (error != null) return Conflict(error);
            error = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
            if (error != null) return Conflict(error);

            // Update comes before compression, the same order AddConstraint uses, and both are
            // committed by the single SaveAsync below.
            await _repository.UpdateControl(entity);
            await _repository.CompressControlEntityAsync(entity);

            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Control), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));

            _logger.LogInformation("Control {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckSqlCommand(int id, [FromBody] ControlResource controlResource)
        {
            // This is a dry run. The route id is not read, and nothing is added or saved, so only
            // the parse and AST checks run.
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<ControlEntity>(controlResource);

            // The entity gets Id int.MaxValue, and each Source and Relation gets Owner set to that
            // value. Relations are also numbered by list position (0, 1, 2 for three relations),
            // so the checks see linked child records.
            entity.Id = int.MaxValue;
            foreach (var element in entity.Sources)
            {
                element.Owner = entity.Id;
            }

            for (int index = 0; index < entity.Relations.Count; index++)
            {
                var element = entity.Relations[index];
                element.Id = index;
                element.Owner = entity.Id;
            }

            // The same two checks as create and update. A 204 means both passed.
            var error = await _repository.ParseControlEntityAsync(entity);
            if (error != null) return Conflict(error);
            error = await _repository.CheckControlEntityAstCommandAsync(entity, profile);
            if (error != null) return Conflict(error);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateConstraintSeq(int id, [FromBody] ControlUpdateResource request)
        {
            // Existence also requires the Owner given in the request body to match the stored row.
            if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == id && e.ApplyTime <= 0 && e.Owner == request.Owner)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The route id is copied into the request before mapping, so the mapped entity carries
            // it.
            request.Id = id;
            var entity = _mapper.Map<ControlEntity>(request);

            var error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            // The predicate, passed along with the entity, selects the other ApplyTime <= 0
            // controls of the same owner.
            await _repository.UpdateControlSeq(entity, e => e.Owner == entity.Owner && e.Id != entity.Id && e.ApplyTime <= 0);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));

            _logger.LogInformation("Control {id} {name} update Seq {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, request.Seq, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}")]
        public async Task<IActionResult> PatchUpdateConstraint(int id, [FromBody] JsonPatchDocument<ControlUpdateResource> patchdoc)
        {
            // A missing patch document or failed model binding gives 400.
            if (patchdoc == null || !ModelState.IsValid) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var entity = await _repository.GetControlEntityAsync(id, false);
            // Existence is tested by loading directly and checking for null, with no ApplyTime
            // filter.
            if (entity == null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Control));

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            // The owner is kept so that a patch which changes Owner can be detected below.
            var originalOwner = entity.Owner;

            // The entity is mapped to the update resource, the patch is applied to that resource,
            // and the result is mapped back onto the same loaded entity. Fields that
            // ControlUpdateResource does not carry stay as they were loaded.
            var resource = _mapper.Map<ControlUpdateResource>(entity);

            patchdoc.ApplyTo(resource);
            _mapper.Map(resource, entity);

            // If a patch moves a control from owner 5 to owner 7, the caller must pass validation
            // for both 5 and 7.
            if (entity.Owner != originalOwner)
            {
                error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
                if (error != null) return Conflict(error);
            }

            // The name check uses the owner and name after patching.
            if (await _repository.CheckConflictAsync<ControlEntity>(e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name && e.ApplyTime <= 0))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Control));
            }

            await _repository.PatchControl(entity);

            // The log description records State as it stands after the patch.
            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Control), Description = $"state change to {entity.State}", ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Control));

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateConstraintState(int id, [FromQuery] int state)
        {
            // Any row with this id counts as found, whatever its ApplyTime.
            if (!await _repository.CheckConflictAsync<ControlEntity>(e => e.Id == id)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Sheet));

            var entity = await _repository.GetControlEntityAsync(id, false);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var error = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (error != null) return Conflict(error);

            // Only the id and the new state are passed to the repository. The count from SaveAsync
            // is not compared here, and the action returns 200 with no body once validation
            // passes.
            await _repository.PatchControlAsync(id, state);
            await _repository.SaveAsync();

            return Ok();
        }
    }
}
