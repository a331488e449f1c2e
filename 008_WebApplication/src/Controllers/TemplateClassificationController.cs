/*
 * An HTTP JSON API for reading, creating, deleting, renaming and reordering template
 * classifications, plus setting their state. Each write action follows the same steps. It checks
 * that the row exists, reads the caller's profile from the principal, and asks the credential
 * repository whether that user may manage templates for the classification's owner. It then queues
 * the change and usually a system log entry, and commits both with one SaveAsync call.
 * CheckConflictAsync is used here as a test that some row matches the expression: a false result
 * gives 404 on lookups, and a true result gives 409 on name checks.
 */
using System;
using System.Data;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Resources;
using Renvevio.Interfaces;
using AutoMapper;
using System.Linq.Expressions;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller and runs through both type filters. The
    /// actions that change data also add DesignerFilterAttribute.
    /// </summary>
    [ApiController]
    [Route("api/v1/templateclassifications")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateClassificationController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The Add, Update, Delete and AddSystemLog calls are followed by SaveAsync, and the
        /// actions treat a count of zero or less as a failed write.
        /// </summary>
        private readonly ITemplateRepository _repository;
        /// <summary>
        /// Validate returns null when the user is allowed. Any other value is sent back unchanged
        /// as the body of a 409 response.
        /// </summary>
        private readonly ICredentialRepository _credential;
        private readonly Renvevio.Interfaces.IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public TemplateClassificationController(ILogger<TemplateClassificationController> logger,
                                        ITemplateRepository repository,
                                        ICredentialRepository credential,
                                        Renvevio.Interfaces.IStringLocalizer stringLocalizer,
                                        IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        // GET api/v1/templateclassifications/id
        [HttpGet("{id}", Name = "GetTemplateClassification")]
        public async Task<IActionResult> GetTemplateClassification(int id)
        {
            // Only this action rejects a zero or negative id before touching the repository.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The existence probe and the fetch below are two separate queries with the same
            // predicate.
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id == id;
            if (!await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, Renvevio.DomainModels.CoreString.Classification));
            }

            var entity = await _repository.GetTemplateClassificationAsync(e => e.Id == id);

            // The caller receives the mapped resource rather than the stored entity.
            var classificationResource = _mapper.Map<ClassificationResource>(entity);

            return Ok(classificationResource);
        }

        // POST api/v1/templateclassifications
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddTemplateClassification")]
        public async Task<IActionResult> AddTemplateClassification([FromBody] ClassificationResource classificationResource)
        {
            // The hard cast needs the authenticated principal to be a UserPrincipal; any other
            // type throws InvalidCastException.
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<ClassificationEntity>(classificationResource);

            // Any id sent in the body is discarded, so the store assigns a new one. It also means
            // the Id == 0 test below always holds.
            entity.Id = 0;

            // Permission is checked against the owner given in the request body.
            var validation = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (validation != null)
            {
                return Conflict(validation);
            }

            //Check name conflict
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner;
            // Because entity.Id is 0, this reduces to same name and same owner. For example, an
            // existing "Forms" under owner 5 blocks a new "Forms" for owner 5, but not one for
            // owner 6.
            if (entity.Id == 0 && await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Classification));
            }

            await _repository.AddTemplateClassificationAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Classification),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };

            await _repository.AddSystemLog(log, null);

            // The classification and its log entry are committed together. A count of zero or less
            // becomes a 500 through ServerError.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Classification));
            }

            var result = _mapper.Map<ClassificationResource>(entity);

            _logger.LogInformation("template classification {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, profile.Id, profile.Name, profile.Solution);

            // The route name of the GET action builds the Location header from the new id, and the
            // mapped resource is the response body.
            return CreatedAtRoute("GetTemplateClassification", new { entity.Id }, result);
        }

        // DELETE api/v1/templateclassifications/id
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteClassification")]
        public async Task<IActionResult> DeleteClassification(int id)
        {
            // There is no positive-id check here, so a zero or negative id gets 404 unless some
            // row matches it.
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id == id;
            if (!await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Classification));
            }

            // The stored row is loaded to supply the owner for the permission check and the name
            // for both logs.
            var entity = await _repository.GetTemplateClassificationAsync(e => e.Id == id);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var validation = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);

            if (validation != null)
            {
                return Conflict(validation);
            }

            // The delete and its log entry are saved by the same SaveAsync call below.
            await _repository.DeleteClassificationAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Classification),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };

            await _repository.AddSystemLog(log, null);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Classification));
            }

            _logger.LogInformation("template classification {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        // PUT api/v1/templateclassifications/id
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateClassification")]
        public async Task<IActionResult> UpdateClassification(int id, [FromBody] ClassificationResource classificationResource)
        {
            // A missing body or failed model validation returns 400 before any repository call.
            if (classificationResource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Both the route id and the owner in the body must match a stored row. A body naming a
            // different owner gets 404, so an update cannot move a classification to another
            // owner.
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id == id && e.Owner == classificationResource.Owner;
            if (!await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Classification));
            }

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The entity is built entirely from the body, and then the route id replaces any id it
            // carried.
            var entity = _mapper.Map<ClassificationEntity>(classificationResource);
            entity.Id = id;

            var validation = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (validation != null)
            {
                return Conflict(validation);
            }

            // The row being updated is excluded, so keeping its own name passes. For example, id 7
            // named "Forms" only conflicts with other rows of that owner named "Forms".
            condition = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Classification));
            }

            // The whole mapped resource is written, so fields left out of the body take whatever
            // values the mapping gives them.
            await _repository.UpdateTemplateClassificationAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Classification),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };

            await _repository.AddSystemLog(log, null);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Classification));
            }

            _logger.LogInformation("template classification {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        // PUT api/v1/templateclassifications/id/seq
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq", Name = "UpdateClassificationSeq")]
        public async Task<IActionResult> UpdateClassificationSeq(int id, [FromBody] ClassificationResource request)
        {
            // This uses the same id-and-owner match as the full update, but there is no ModelState
            // or name-conflict check.
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id == id && e.Owner == request.Owner;
            if (!await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Classification));
            }

            // The route id is copied onto the request before mapping, so the entity that reaches
            // the repository carries it.
            request.Id = id;

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<ClassificationEntity>(request);

            var validation = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (validation != null)
            {
                return Conflict(validation);
            }

            // Unlike create, update and delete, a sequence change adds no system log entry.
            await _repository.UpdateClassificationSeqAsync(entity);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Classification));
            }

            // The new Seq value is written to the application log together with the caller's
            // identity.
            _logger.LogInformation("template classification {id} {name} set {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        // PUT api/v1/templateclassifications/id/state
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateClassificationState(int id, [FromQuery] int state)
        {
            // The state value comes from the query string and is passed to
            // PatchClassificationAsync without a range check.
            Expression<Func<ClassificationEntity, bool>> condition = e => e.Id == id;
            if (!await _repository.CheckConflictAsync<ClassificationEntity>(condition))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Classification));
            }

            // The row is fetched only to find its owner for the permission check; the patch itself
            // goes by id.
            var entity = await _repository.GetTemplateClassificationAsync(e => e.Id == id);

            var profile = ((UserPrincipal)HttpContext.User).Profile;

            var validation = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (validation != null)
            {
                return Conflict(validation);
            }

            await _repository.PatchClassificationAsync(id, state);

            await _repository.SaveAsync();

            return Ok();
        }
    }
}
