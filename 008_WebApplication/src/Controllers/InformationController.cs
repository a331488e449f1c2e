/*
 * Exposes an authenticated REST resource at api/v1/informations for listing, reading, creating,
 * updating, deleting and validating information entities, and for changing their sequence and
 * state. Actions that target an existing entity first test it with
 * IInformationRepository.CheckConflictAsync and a lambda predicate, returning 404 when nothing
 * matches. Changing actions then ask ICredentialRepository.Validate whether the caller's profile
 * may act on the entity's owner; a non-null string is a refusal and goes back as 409. Create and
 * update share one pipeline: number the columns, check the name, run ParseEntityAsync and
 * CheckInformationEntityAstCommandAsync, store, compress, queue a system log entry, and let one
 * SaveAsync count decide success.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Renvevio.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.Logging;
using Microsoft.Extensions.Logging;
using Renvevio.Request;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Bearer authentication, TokenFilterAttribute and KnownExceptionFilterAttribute wrap every
    /// action here, while the write actions add DesignerFilterAttribute on their own.
    /// </summary>
    [ApiController]
    [Route("api/v1/informations")]
    [ProducesAttribute("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class InformationController : Controller
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IInformationRepository _repository;
        private readonly ICredentialRepository _credential;
        private readonly IMapper _mapper;

        public InformationController(
            ILogger<InformationController> logger,
            IStringLocalizer stringLocalizer,
            IInformationRepository repository,
            ICredentialRepository credential,
            IMapper mapper)
        {
            _logger = logger;
            _stringLocalizer = stringLocalizer;
            _repository = repository;
            _credential = credential;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] InformationPagingRequest request)
        {
            // ApplyTime and Timing are combined as bit flags, so a row matches when they share any
            // bit: ApplyTime 5 (101) with Timing 4 (100) gives 4 and matches, Timing 2 (010) gives
            // 0 and is excluded, and Timing 0 excludes every row.
            Expression<Func<InformationEntity, bool>> predicate = e => e.Owner == request.Owner && (e.ApplyTime & request.Timing) != 0;
            var paging = await _repository.GetInformationListAsync(predicate, request);

            // The pagination metadata is written to a response header, so the body holds only the
            // mapped list of short resources.
            Response.Headers.AddXPagination(paging);
            var informationList = _mapper.Map<IList<ShortInformationResource>>(paging);
            return Ok(informationList);
        }

        [HttpGet("{id}", Name = "GetInformation")]
        public async Task<IActionResult> GetInformation(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Ids of zero or below are refused with 400 before any repository call.
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            Expression<Func<InformationEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }

            var information = await _repository.GetInformationEntityAsync(id);
            // The entity is synchronized before any decompression, so the AST work below sees the
            // synchronized state.
            await _repository.SynchronizeUpdateEntityAsync(information);

            // Only entities with a stored AstQuery are decompressed and then reversed through the
            // translator, which is injected per request via FromServices. Decompression must come
            // first, as it mirrors the CompressEntityAsync step done on create and update.
            if (information.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(information);
                await _repository.ReverseInformationEntityAsync(information, translator);
            }

            var resource = _mapper.Map<InformationResource>(information);
            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddInformation")]
        public async Task<IActionResult> AddInformation([FromBody] InformationResource infoResource)
        {
            InformationEntity information;
            // The cast assumes authentication produced a UserPrincipal; any other principal type
            // throws InvalidCastException here.
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // A positive From copies an existing entity as the starting point and ignores the rest
            // of the body. Otherwise the body is mapped and Id is forced to 0 so the client cannot
            // choose the key.
            if (infoResource.From > 0)
            {
                Expression<Func<InformationEntity, bool>> predicateFrom = e => e.Id == infoResource.From;
                if (!await _repository.CheckConflictAsync(predicateFrom))
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.FromNotExist, CoreString.Information));
                }
                var inheritInformation = await _repository.GetInformationEntityAsync(infoResource.From);
                information = inheritInformation;
            }
            else
            {
                information = _mapper.Map<InformationEntity>(infoResource);
                information.Id = 0;
            }

            information.CreateUser = profile.Id;
            information.CreateDate = DateTime.Now;
            // Columns are renumbered 1-based in list order, whatever Seq the client sent: three
            // columns get 1, 2 and 3.
            for (int i = 0; i < information.Columns.Count; i++)
            {
                information.Columns[i].Seq = i + 1;
            }

            string conflict;
            // A null result means the caller holds the Template credential for this owner. Any
            // other value is the message returned with 409.
            conflict = await _credential.Validate(profile.Id, information.Owner, CredentialType.Template);
            if (conflict != null)
            {
                return Conflict(conflict);
            }

            // The name must be unique among the owner's other entities. The check runs only while
            // Id is 0; on the From path the entity keeps the source's Id, so the check is not
            // reached there.
            Expression<Func<InformationEntity, bool>> predicateName = e => e.Id != information.Id && e.Name == information.Name && e.Owner == information.Owner;
            if (information.Id == 0 && await _repository.CheckConflictAsync(predicateName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Information));
            }
            // Both checks return an empty or whitespace string on success. Any text is a message
            // sent back as 409, and the AST check runs only after parsing succeeds.
            conflict = await _repository.ParseEntityAsync(information);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }
            conflict = await _repository.CheckInformationEntityAstCommandAsync(information, profile);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            // The entity is added before it is compressed, and the log entry is queued afterward;
            // the single SaveAsync that follows must report at least one written row, or the
            // request ends as a server error.
            await _repository.AddInformationAsync(information);
            await _repository.CompressEntityAsync(information);

            LogEntity logEntity = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Information),
                ObjectId = information.Id,
                ObjectName = information.Name
            };
            await _repository.AddSystemLog(logEntity);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Information));

            var resource = _mapper.Map<InformationResource>(information);
            _logger.LogInformation("information {id} {name} create by {uid} {username} in {solution}", resource.Id, resource.Name, profile.Id, profile.Name, profile.Solution);
            // The Location header is built from the GetInformation route name declared on the read
            // action, using the Id the entity holds after saving.
            return CreatedAtRoute("GetInformation", new { id = information.Id }, resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteInformation")]
        public async Task<IActionResult> DeleteInformation(int id)
        {
            // The entity must exist before it is loaded, since its Owner is needed for the
            // credential check.
            Expression<Func<InformationEntity, bool>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }

            var information = await _repository.GetInformationEntityAsync(id);
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            string conflict = await _credential.Validate(profile.Id, information.Owner, CredentialType.Template);
            if (conflict != null)
            {
                return Conflict(conflict);
            }

            // The delete and its log entry are saved together by one SaveAsync, and a count of
            // zero or below is reported as a server error.
            await _repository.DeleteInformationAsync(information);
            LogEntity logEntity = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Information),
                ObjectId = information.Id,
                ObjectName = information.Name
            };
            await _repository.AddSystemLog(logEntity);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Information));

            _logger.LogInformation("information {id} {name} delete by {uid} {username} in {solution}", information.Id, information.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateInformation")]
        public async Task<IActionResult> UpdateInformation(int id, [FromBody] InformationResource infoResource)
        {
            // A null body or failed model binding is refused with 400 before any repository call.
            if (infoResource == null || !ModelState.IsValid) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var information = _mapper.Map<InformationEntity>(infoResource);
            // The route id overrides whatever Id the body carries.
            information.Id = id;

            for (int i = 0; i < information.Columns.Count; i++)
            {
                information.Columns[i].Seq = i + 1;
            }

            #region PRECONDITIONAL
            // Existence is checked on Id and Owner together, so a body naming a different owner
            // than the stored row yields 404, not a change of owner.
            Expression<Func<InformationEntity, bool>> predicate = e => e.Id == information.Id && e.Owner == information.Owner;   // Conflict ? not exist
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }
            // 1.CREDENTIAL CHECK
            string conflict;
            conflict = await _credential.Validate(profile.Id, information.Owner, CredentialType.Template);
            if (conflict != null)
            {
                return Conflict(conflict);
            }
            // Excluding the entity's own Id lets it keep its current name while rejecting a name
            // held by a sibling under the same owner.
            Expression<Func<InformationEntity, bool>> predicateName = e => e.Owner == information.Owner && e.Id != information.Id && e.Name == information.Name;   // Conflict ? not exist
            if (await _repository.CheckConflictAsync(predicateName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Information));
            }
            #endregion

            
            conflict = await _repository.ParseEntityAsync(information);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }
            conflict = await _repository.CheckInformationEntityAstCommandAsync(information, profile);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            // Update, compression and the log entry are committed through one SaveAsync, in the
            // same order as on create.
            await _repository.UpdateInformationAsync(information);
            await _repository.CompressEntityAsync(information);

            LogEntity logEntity = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Information),
                ObjectId = information.Id,
                ObjectName = information.Name
            };
            await _repository.AddSystemLog(logEntity);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Information));

            _logger.LogInformation("information {id} {name} update by {uid} {username} in {solution}", information.Id, information.Name, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check", Name = "CheckInformationSql")]
        public async Task<IActionResult> CheckInformationSql(int id, [FromBody] InformationResource infoResource)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var information = _mapper.Map<InformationEntity>(infoResource);
            // Runs the same parse and AST checks as create and update, but stores nothing; 200
            // with no body means both passed.
            string conflict = await _repository.ParseEntityAsync(information);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }
            conflict = await _repository.CheckInformationEntityAstCommandAsync(information, profile);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }
            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateInformationSeq(int id, [FromBody] ShortInformationResource request)
        {
            // The route id is copied into the request before mapping, so the mapped entity and the
            // predicate use the same Id.
            request.Id = id;
            var information = _mapper.Map<InformationEntity>(request);
            // As on update, the row must match both Id and the owner from the body.
            Expression<Func<InformationEntity, bool>> predicate = e => e.Id == id && e.Owner == information.Owner;   // Conflict ? not exist
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            string conflict;
            conflict = await _credential.Validate(profile.Id, information.Owner, CredentialType.Template);
            if (conflict != null)
            {
                return Conflict(conflict);
            }

            await _repository.UpdateInformationSeqAsync(information);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Information));

            // The logged Seq comes from the request, since only the request carries the new value.
            _logger.LogInformation("information {id} {name} update Seq {seq} by {uid} {username} in {solution}", information.Id, information.Name, request.Seq, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateInformationState(int id, [FromQuery] int state)
        {
            // The entity is loaded only to read its Owner for the credential check; the state
            // itself is applied by id through PatchInformationAsync.
            Expression<Func<InformationEntity, bool>> predicate = e => e.Id == id;   // Conflict ? not exist
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Information));
            }
            var information = await _repository.GetInformationEntityAsync(id);
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            string conflict = await _credential.Validate(profile.Id, information.Owner, CredentialType.Template);
            if (conflict != null)
            {
                return Conflict(conflict);
            }
            // The state value is passed on as given, and the action then returns 200 with no body.
            await _repository.PatchInformationAsync(id, state);
            await _repository.SaveAsync();
            return Ok();
        }
    }
}
