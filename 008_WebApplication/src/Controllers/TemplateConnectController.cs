/*
 * Serves a JSON API under api/v1/templateconnects that reads, creates, deletes and replaces
 * template connect records, changes a record's sequence or state, and builds a linked form from
 * one record. Create, delete and update follow one path. They confirm the record exists and read
 * the caller's profile from HttpContext.User. They ask the credential repository whether that user
 * may act on the record's Owner. They call the relation repository, add a system log entry and
 * finish with one SaveAsync call. The sequence and state actions skip the log. Filter expressions
 * are parsed before writes and compressed after them, and the single read decompresses and
 * reverses them before mapping.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Bearer authentication and the token and known-exception filters apply to every action. The
    /// designer filter is added only on the five write actions, so the single read and form
    /// building run without it.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/templateconnects")]
    [Produces("application/json")]
    public class TemplateConnectController : Controller
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// The relation repository does this controller's record lookups, filter parsing,
        /// compression, system logging and the final SaveAsync. _credential only answers permission
        /// checks against an Owner value.
        /// </summary>
        private readonly ITemplateRelationRepository _repository;
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public TemplateConnectController(ILogger<TemplateConnectController> logger,
            ITemplateRelationRepository repository,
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

        [HttpGet("{id}", Name = "GetTemplateConnect")]
        public async Task<IActionResult> GetTemplateConnect(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Step 1. validate
            if (id <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // The repository call serves as an existence test here. A false result means no record
            // has this id, so 404 is returned before anything is loaded.
            Expression<Func<TemplateConnectEntity, Boolean>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            // Step 2. query
            var template = await _repository.GetTemplateConnectAsync(id);
            // Only records with a stored AST expression are expanded. Decompression of the
            // ExecFilter part runs first, so ReverseEntityAsync gets the entity after
            // decompression, together with the translator injected for this request.
            if (template.ExecAstExpression != null)
            {
                await _repository.DecompressEntityAsync(template, (int)ExpressionPart.ExecFilter);
                await _repository.ReverseEntityAsync(template, translator);
            }
            // Step 3. return
            var result = _mapper.Map<TemplateConnectResource>(template);
            return Ok(result);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddTemplateConnect")]
        public async Task<IActionResult> AddTemplateConnect([FromBody] TemplateConnectResource connectResource)
        {
            // The cast assumes the authenticated principal is a Models.UserPrincipal. Its Profile
            // supplies the user id checked against the Owner and the values written to the
            // information log.
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateConnectEntity>(connectResource);
            // Zeroing Id makes the record new, whatever id the body carried.
            entity.Id = 0;
            // A non-null result from Validate becomes the 409 body. Null means the user may write
            // under this Owner.
            var confict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (confict != null)
            {
                return Conflict(confict);
            }

            // Step 2. conflict
            Expression<Func<TemplateConnectEntity, Boolean>> predicate = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner;
            // With Id fixed at 0 this branch always runs. The predicate then matches any other
            // record sharing Name and Owner, so duplicate names within one owner are refused.
            if (entity.Id == 0)
            {
                if (await _repository.CheckConflictAsync(predicate))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateConnect));
                }
            }
            // Only a non-blank ExecFilter is parsed. A non-empty message from ParseEntityAsync is
            // returned as 409, and the add is never reached.
            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                var errMsg = await _repository.ParseEntityAsync(entity);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    return Conflict(errMsg);
                }
            }

            // Step 3. save
            await _repository.AddTemplateConnectAsync(entity);
            // Compression runs after the add call and before SaveAsync, the same order the update
            // action uses.
            await _repository.CompressEntityAsync(entity);

            // Step 5. log
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.TemplateConnect),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // A save count of zero or less is reported as a server error instead of the created
            // resource.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.TemplateConnect));
            }
            // Step 4. return
            var result = _mapper.Map<TemplateConnectResource>(entity);
            _logger.LogInformation("template connect {id} {name} create by {uid} {username} in {solution}",
                result.Id, result.Name, profile.Id, profile.Name, profile.Solution);
            // entity.Id is read after SaveAsync, and the GetTemplateConnect route name builds the
            // Location header from it.
            return CreatedAtRoute("GetTemplateConnect", new { entity.Id }, result);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteTemplateConnect")]
        public async Task<IActionResult> DeleteTemplateConnect(int id)
        {
            // Step 1. validate
            Expression<Func<TemplateConnectEntity, Boolean>> predicate = e => e.Id == id;
            // Existence is checked before the load, and permission is then tested against the
            // stored Owner, not a value sent by the client.
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            // Step 2. query
            var entity = await _repository.GetTemplateConnectAsync(id);
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var confict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (confict != null)
            {
                return Conflict(confict);
            }
            await _repository.DeleteTemplateConnectAsync(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateConnect),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.TemplateConnect));
            }
            _logger.LogInformation("template connect {id} {name} delete by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            // Step 3. return
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateTemplateConnect")]
        public async Task<IActionResult> UpdateTemplateConnect(int id, [FromBody] TemplateConnectResource connectResource)
        {
            // Step 1. validate
            if (connectResource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            Expression<Func<TemplateConnectEntity, Boolean>> predicate = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(predicate))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            // Step 2. update
            connectResource.Id = id;
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateConnectEntity>(connectResource);
            // The Owner here comes from the body. If it differs from the stored Owner of this id,
            // the check fails and 404 is returned. The permission check below therefore always
            // runs against the record's actual owner.
            if (!await _repository.CheckConflictAsync<TemplateConnectEntity>(e => e.Id == id && e.Owner == entity.Owner))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            var confict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (confict != null)
            {
                return Conflict(confict);
            }
            // This is the creation duplicate-name rule, minus the record being updated. Renaming
            // record 5 to a name held by record 7 of the same owner gives 409, while keeping its
            // own name does not.
            Expression<Func<TemplateConnectEntity, Boolean>> checkConflict = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(checkConflict))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateConnect));
            }
            if (!string.IsNullOrWhiteSpace(entity.ExecFilter))
            {
                var errMsg = await _repository.ParseEntityAsync(entity);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    return Conflict(errMsg);
                }
            }
            await _repository.UpdateTemplateConnectAsync(entity);
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateConnect),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateConnect));
            }
            _logger.LogInformation("template connect {id} {name} update by {uid} {username} in {solution}",
                entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            // Step 3. result
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq", Name = "UpdateTemplateConnectSeq")]
        public async Task<IActionResult> UpdateTemplateConnectSeq(int id, [FromBody] ShortTemplateConnectResource request)
        {
            // Sequence changes pass the same checks as update: existence, body Owner matching the
            // stored Owner, then permission. They write no system log.
            if (!await _repository.CheckConflictAsync<TemplateConnectEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            request.Id = id;
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateConnectEntity>(request);
            if (!await _repository.CheckConflictAsync<TemplateConnectEntity>(e => e.Id == id && e.Owner == entity.Owner))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            var confict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (confict != null)
            {
                return Conflict(confict);
            }
            await _repository.UpdateTemplateConnectSeqAsync(entity);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateConnect));
            }
            _logger.LogInformation("template connect {id} {name} set {seq} by {uid} {username} in {solution}",
                entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);
            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateTemplateConnectState(int id, [FromQuery] int state)
        {
            // The request carries only a state value, so the Owner for the permission check is
            // read from the stored record.
            if (!await _repository.CheckConflictAsync<TemplateConnectEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }
            var current = await _repository.GetTemplateConnectAsync(id);
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var confict = await _credential.Validate(profile.Id, current.Owner, CredentialType.Template);
            if (confict != null)
            {
                return Conflict(confict);
            }
            // The state integer from the query string is passed unchanged to
            // PatchTemplateConnectAsync.
            await _repository.PatchTemplateConnectAsync(id, state);
            await _repository.SaveAsync();
            return Ok();
        }

        [HttpPost("{id}/forms")]
        public async Task<IActionResult> GetTemplateConnectForm(int id, [FromQuery] int recordId, [FromQuery] int index,
            [FromBody] JObject data,
            [FromServices] ITemplateRepository templateRepository)
        {
            // Step 1. validate
            if (recordId <= 0 && data == null)
            {
                // The request is rejected only when it has neither a positive recordId nor a body;
                // either one alone is enough.
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var template = await _repository.GetTemplateConnectAsync(id);
            if (template == null)
            {
                // Here the null result from GetTemplateConnectAsync, not a CheckConflictAsync
                // call, is what yields 404.
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateConnect));
            }

            // These two projections are passed to GetTemplateSheetAndFields to limit which sheet
            // and field columns it selects.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelect = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName
            };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Column = e.Column,
                OrderBy = e.OrderBy,
                BaseType = e.BaseType,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            };
            // && binds tighter than ||. A sheet matches if it is a Master sheet owned by the
            // template's Owner or its TemplateId, or if its Id equals FromSheet. With FromSheet
            // null the last test becomes e.Id == 0.
            Expression<Func<DataSheetEntity, Boolean>> sheetWhere = e =>
                e.Type == (int)DataSheetType.Master && (e.Owner == template.Owner || e.Owner == template.TemplateId) || e.Id == (template.FromSheet ?? 0);

            var dataSheets = await templateRepository.GetTemplateSheetAndFields(sheetWhere, sheetSelect, fieldSelect, true);
            if (!dataSheets.Any())
            {
                // An empty sheet set is reported as a parameter error rather than 404.
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // A non-positive recordId is sent as 0, and index is kept only when the template has a
            // FromSheet. For example, recordId -3 with FromSheet null and index 2 gives RecordId 0
            // and Index 0.
            var request = new LinkFormRequest
            {
                RecordId = recordId > 0 ? recordId : 0,
                Index = (template.FromSheet != null) ? index : 0,
                Param = data,
                DataSheets = dataSheets
            };
            var result = await _repository.GetConnectFormAsync(template, request);
            // Step 2. query
            return Ok(result);
        }
    }
}
