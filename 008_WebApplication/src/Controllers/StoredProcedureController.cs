/*
 * Serves the stored procedure records over REST: a paged listing with optional field projection, a
 * detail view, create (optionally by copying an existing record), delete, full update, sequence
 * update, JSON Patch, state change and invoke. Class attributes require a Bearer-authenticated
 * user and apply a token filter and a known-exception filter, and every changing action except
 * invoke also runs the designer filter. Most write actions follow one order: existence check,
 * credential check against the record's owner, name-uniqueness check within that owner, repository
 * change, system log entry, then one SaveAsync that commits both. A SaveAsync count of zero or
 * less becomes a server error through the ServerError extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Renvevio.Request;
using Renvevio.Interfaces;
using Renvevio.Resources;
using Renvevio.DomainModels;
using Renvevio.Logging;
using WebApplication.Extensions;
using WebApplication.Filters;
using Microsoft.AspNetCore.Authorization;
using WebApplication.Models;
using Microsoft.AspNetCore.JsonPatch;
using Newtonsoft.Json.Linq;

namespace WebApplication.Controllers
{
    /// <summary>
    /// StoredProcedure Controller
    /// </summary>
    [Route("api/v1/storedprocedures")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class StoredProcedureController : Controller
    {
        /// <summary>
        /// log service
        /// </summary>
        /// <value></value>
        private readonly ILogger _logger;
        /// <summary>
        /// repository
        /// </summary>
        /// <value></value>
        private readonly IStoredProcedureRepository _repository;
        /// <summary>
        /// Mapper
        /// </summary>
        /// <value></value>
        private readonly IMapper _mapper;
        /// <summary>
        /// credential service
        /// </summary>
        /// <value></value>
        private readonly ICredentialRepository _credential;
        /// <summary>
        /// string localizer
        /// </summary>
        /// <value></value>
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// StoredProcedure constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="repository"></param>
        /// <param name="credential"></param>
        /// <param name="stringLocalizer"></param>
        /// <param name="mapper"></param>
        public StoredProcedureController(ILogger<StoredProcedureController> logger, IStoredProcedureRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// storedProcedure list
        /// </summary>
        /// <param name="request">request</param>
        /// <returns>StoredProcedure list</returns>
        /// <response code="200">OK</response>
        [HttpGet]
        public async Task<IActionResult> GetStoredProcedureList([FromQuery]StoredProcedurePagingRequest request)
        {
            // The repository returns a paged collection, and AddXPagination reads that collection
            // rather than the mapped resources, so the paging header reflects the repository
            // result.
            var procedures = await _repository.GetStoredProcedureList(request);
            var resources = _mapper.Map<IList<ShortStoredProcedureResource>>(procedures);

            Response.Headers.AddXPagination(procedures);
            // An empty or whitespace Fields value returns whole resources; otherwise
            // ToDynamicEnumerable keeps only the named fields, for example a Fields value naming
            // two properties returns objects with just those two.
            if (string.IsNullOrWhiteSpace(request.Fields))
            {
                return Ok(resources);
            }

            return Ok(resources.ToDynamicEnumerable(request.Fields));
        }

        /// <summary>
        /// storedProcedure detail
        /// </summary>
        /// <param name="id">storedProcedure id</param>
        /// <returns>storedProcedure detail</returns>
        /// <response code="200">Ok</response>
        /// <response code="400">Parameter Error</response>
        /// <response code="404">Not Found</response>
        [HttpGet("{id}", Name ="GetStoredProcedure")]
        public async Task<IActionResult> GetStoredProcedure(int id)
        {
            // Ids of zero or below are rejected with 400 before any database query.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // CheckConflictAsync serves here as an existence test: it is true when a row matches
            // the predicate, so a missing id such as 5 gives 404 and GetStoredProcedure is never
            // reached.
            if (! await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }

            var procedure = await _repository.GetStoredProcedure(id);
            var resources = _mapper.Map<StoredProcedureResource>(procedure);

            return Ok(resources);
        }

        /// <summary>
        /// create storedProcedure
        /// </summary>
        /// <param name="storedResource">storedProcedure data</param>
        /// <returns>storedProcedure</returns>
        /// <response code="201">Created</response>
        /// <response code="400">Parameter Error</response>
        /// <response code="404">From Not Found</response>
        /// <response code="403">Forbidden</response>
        /// <response code="409">Name is Conflict　or Credential Error</response>
        /// <response code="500">Sorry, server error. we are working on to fix it as soon as possible</response> 
        [HttpPost(Name = "AddStoredProcedure")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> AddStoredProcedure([FromBody]StoredProcedureResource storedResource)
        {
            // The authenticated user is cast to UserPrincipal, and its Profile supplies the Id
            // passed to credential checks and the Id, Name and Solution written to the info log.
            var context = ((UserPrincipal)HttpContext.User).Profile;
            StoredProcedureEntity procedure;
            // A positive From means copying the stored procedure with that id, and the fetched
            // entity is used as it stands, so the other body fields are ignored. Otherwise the
            // body is mapped and Id is forced to 0 to mark it as new.
            if (storedResource.From > 0)
            {
                if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == storedResource.From))
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.FromNotExist, CoreString.StoredProcedure));
                }
                var from = await _repository.GetStoredProcedure(storedResource.From);
                procedure = from;
            }
            else
            {
                procedure = _mapper.Map<StoredProcedureEntity>(storedResource);
                procedure.Id = 0;
            }

            // Validate returns null when the user may act on records of that owner; any other
            // value is a message sent back as 409.
            string credential2 = await _credential.Validate(context.Id, procedure.Owner, CredentialType.Template);
            if (credential2 != null)
                return Conflict(credential2);

            // The name check only runs when Id is 0, which is the mapped-body branch; in the copy
            // branch Id equals From, which is above 0, so the copy is never tested for a name
            // clash.
            if (procedure.Id == 0 && await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id != procedure.Id && e.Name == procedure.Name && e.Owner == procedure.Owner))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.StoredProcedure));
            }
            await _repository.AddStoredProcedure(procedure);
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.StoredProcedure),
                ObjectId = procedure.Id,
                ObjectName = procedure.Name,
            });
            // The new row and its log entry are committed by this one save; a count of 0 means
            // nothing was written and the client gets a server error instead of 201.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.StoredProcedure));
            }
            var result = _mapper.Map<StoredProcedureResource>(procedure);
            _logger.LogInformation("StoredProcedure {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, context.Id, context.Name, context.Solution);
            // The route name points at GetStoredProcedure, so the Location header of the 201 reply
            // addresses the detail action with the id read after the save.
            return CreatedAtRoute("GetStoredProcedure", new {id = procedure.Id}, result);
        }

        /// <summary>
        /// delete storedProcedure
        /// </summary>
        /// <param name="id">storedProcedure id</param>
        /// <returns>No Content</returns>
        /// <response code="204">NoContent</response>
        /// <response code="404">Not Found</response>
        /// <response code="500">Server Error</response>
        [HttpDelete("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteStoredProcedure(int id)
        {
            // The row is loaded before the credential check because the owner to validate comes
            // from the stored record, not from the request.
            if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }
            var procedure = await _repository.GetStoredProcedure(id);
            var context = ((UserPrincipal)HttpContext.User).Profile;
            string credential = await _credential.Validate(context.Id, procedure.Owner, CredentialType.Template);
            if (credential != null)
                return Conflict(credential);

            await _repository.DeleteStoredProcedure(procedure);
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.StoredProcedure),
                ObjectId = procedure.Id,
                ObjectName = procedure.Name,
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.StoredProcedure));
            }
            // Id and Name come from the entity loaded before deletion, so they stay usable for the
            // log after the row is gone.
            _logger.LogInformation("StoredProcedure {id} {name} delete by {uid} {username} in {solution}", procedure.Id, procedure.Name, context.Id, context.Name, context.Solution);
            return NoContent();
        }

        /// <summary>
        /// update storedProcedure
        /// </summary>
        /// <param name="id">storedProcedure id</param>
        /// <param name="resource">storedProcedure data</param>
        /// <returns>storedProcedure new data</returns>
        /// <response code="204">NoContent</response>
        /// <response code="400">Parameter Error</response>
        /// <response code="404">Not Found</response>
        /// <response code="403">Forbidden</response>
        /// <response code="409">Parent Is Null Or Name Is Conflict</response>
        /// <response code="500">Server Error</response>
        [HttpPut("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStoredProcedure(int id, [FromBody]StoredProcedureResource resource)
        {
            // A null body or any model validation error gives 400 before any repository call.
            if (resource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var context = ((UserPrincipal)HttpContext.User).Profile;
            // The route id overwrites whatever id the body carried, so the body cannot redirect
            // the update to another row.
            var procedure = _mapper.Map<StoredProcedureEntity>(resource);
            procedure.Id = id;
            // Both id and the body's owner must match a stored row, so a body naming another owner
            // gets 404 rather than moving the record to that owner.
            if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == procedure.Id && e.Owner == procedure.Owner))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }
            
            // Because the previous check tied the body's owner to the stored row, validating it
            // here checks the user against the record's real owner.
            string credential = await _credential.Validate(context.Id, procedure.Owner, CredentialType.Template);
            if (credential != null)
                return Conflict(credential);

            // The row's own id is excluded, so keeping the current name passes; only another row
            // of the same owner with that name gives 409.
            if (await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Owner == procedure.Owner && e.Id != procedure.Id && e.Name == procedure.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.StoredProcedure));
            }            

            await _repository.UpdateStoredProcedure(procedure);
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.StoredProcedure),
                ObjectId = procedure.Id,
                ObjectName = procedure.Name,
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.StoredProcedure));
            }
            _logger.LogInformation("StoredProcedure {id} {name} update by {uid} {username} in {solution}", procedure.Id, procedure.Name, context.Id, context.Name, context.Solution);
            return NoContent();
        }

        /// <summary>
        /// Update StoredProcedure Seq
        /// </summary>
        /// <param name="id">StoredProcedure Id</param>
        /// <param name="request">StoredProcedure new Seq</param>
        /// <returns></returns>
        /// <response code="204">NoContent</response>
        /// <response code="400">Parameter Error</response>
        /// <response code="404">Not Found</response>
        /// <response code="403">Forbidden</response>
        /// <response code="500">Server Error</response>
        [HttpPut("{id}/seq")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStoredProcedureSeq(int id, [FromBody]StoredProcedureUpdateResource request)
        {
            if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }

            var context = ((UserPrincipal)HttpContext.User).Profile;
            // The route id is copied into the request before mapping so the mapped entity carries
            // it into UpdateStoredProcedureSeq.
            request.Id = id;
            var procedure = _mapper.Map<StoredProcedureEntity>(request);
            // The owner is taken from the stored row rather than the request, since the mapped
            // request is what the credential check and the repository receive. No system log entry
            // is written for a sequence change.
            procedure.Owner = (await _repository.GetStoredProcedure(id)).Owner;
            string credential = await _credential.Validate(context.Id, procedure.Owner, CredentialType.Template);
            if (credential != null)
                return Conflict(credential);

            await _repository.UpdateStoredProcedureSeq(procedure);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.StoredProcedure));
            }
            // Name is read from the entity mapped from the request, not from the stored row.
            _logger.LogInformation("StoredProcedure {id} {name} update Seq {seq} by {uid} {username} in {solution}", procedure.Id, procedure.Name, request.Seq, context.Id, context.Name, context.Solution);
            return NoContent();
        }

        [HttpPatch("{id}", Name = "PatchUpdateStoredProcedure")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> PatchUpdateStoredProcedure(int id, [FromBody]
            JsonPatchDocument<StoredProcedureUpdateResource> patchDoc)
        {
            // A missing patch document or invalid model state gives 400 before the record is
            // loaded.
            if (patchDoc == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // A null return replaces the separate existence query the other actions use.
            var entity = await _repository.GetStoredProcedure(id, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }
            var context = ((UserPrincipal)HttpContext.User).Profile;
            string credential = await _credential.Validate(context.Id, entity.Owner, CredentialType.Template);
            if (credential != null)
                return Conflict(credential);
            // The patch is applied to an update resource mapped from the entity and then mapped
            // back, so only fields present on StoredProcedureUpdateResource can change. ApplyTo
            // without an error callback throws on an operation it cannot apply.
            var corpUpdate = _mapper.Map<StoredProcedureUpdateResource>(entity);
            patchDoc.ApplyTo(corpUpdate);
            _mapper.Map(corpUpdate, entity);

            // The uniqueness check runs after patching, so it tests the new name against the
            // owner's other rows.
            if (await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.StoredProcedure));
            }

            await _repository.PatchStoredProcedure(entity);
            
            // The description records the State held after the patch, whichever fields the patch
            // touched.
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.StoredProcedure),
                Description = string.Format("state change to {0}", entity.State),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.StoredProcedure));
            }

            return NoContent();
        }
        
        /// <summary>
        /// Update StoredProcedure state
        /// </summary>
        /// <param name="id">StoredProcedure id</param>
        /// <param name="state">StoredProcedure state Normally StoredProcedures are in Draft state</param>
        /// <returns></returns>
        /// <response code="200">Ok</response>
        /// <response code="404">Not Found</response>
        [HttpPut("{id}/state")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStoredProcedureState(int id, [FromQuery]int state)
        {
            if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }
            var procedure = await _repository.GetStoredProcedure(id);
            var context = ((UserPrincipal)HttpContext.User).Profile;
            string credential = await _credential.Validate(context.Id, procedure.Owner, CredentialType.Template);
            if (credential != null)
                return Conflict(credential);

            // The state value arrives as a raw integer from the query string and is passed
            // straight to the repository. Unlike the other write actions, no system log entry is
            // written and the SaveAsync count is not tested; the reply is 200 with no body.
            await _repository.PatchStoredProcedureAsync(id, state);
            await _repository.SaveAsync();

            return Ok();
        }
 
        /// <summary>
        /// Carries no designer filter, so any user passing the class-level filters can call it, and
        /// no credential check against the owner is made.
        /// </summary>
        [HttpPost("{id}/invoke")]
        public async Task<IActionResult> InvokeStoredProcedure(int id, [FromQuery]int templateId, [FromBody]JObject data)
        {
            if (data == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // Only a row with this id, owner 0 and State true can be invoked; any other case,
            // including a missing id, gives 409 rather than 404.
            if (!await _repository.CheckConflictAsync<StoredProcedureEntity>(e => e.Id == id && e.Owner == 0 && e.State))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.StoredProcedure));
            }
            var context = ((UserPrincipal)HttpContext.User).Profile;
            var procedure = await _repository.GetStoredProcedure(id);
            // The repository receives the loaded procedure, the template id from the query string,
            // the raw JSON body and the caller's profile; this action calls no SaveAsync.
            await _repository.InvokeStoredProcedureAsync(procedure, templateId, data, context);

            _logger.LogInformation("Stored Procedure {id} {name} invoke by {uid} {username} in {solution}", procedure.Id, procedure.Name, context.Id, context.Name, context.Solution);
            return Ok();
        }
    }
}
