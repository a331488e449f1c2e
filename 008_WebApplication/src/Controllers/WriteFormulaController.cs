/*
 * Exposes the write-formula REST endpoints for list, read, create, copy, update, delete, dry-run
 * check, sequence and state changes, and invocation. Each write action maps the request to a
 * WriteFormulaEntity and tests existence or name clashes with expression predicates passed to
 * CheckConflictAsync. It then validates the caller's credential against the entity's Owner;
 * CronJob formulas bypass a failed credential. The repository stages parse, AST checks, changes
 * and a system log entry, and SaveAsync commits them in one step. A save count of zero or less
 * becomes a server error.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action requires a Bearer-authenticated user and runs through the token and
    /// known-exception filters. Actions also cast HttpContext.User to Models.UserPrincipal to read
    /// the caller's Profile.
    /// </summary>
    [ApiController]
    [Route("api/v1/writeformulas")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WriteFormulaController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Read only by InvokeWriteFormula, which copies its Key into the work scope's connection.
        /// </summary>
        private readonly ICurrentDbConnection _connection;
        private readonly IWriteFormulaRepository _repository;
        private readonly ITemplateRepository _templateRepository;
        /// <summary>
        /// Validate returns a conflict payload, or null when the user may act on the owning
        /// template.
        /// </summary>
        private readonly ICredentialRepository _credential;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public WriteFormulaController(ILogger<WriteFormulaController> logger,
                                      ICurrentDbConnection connection,
                                      IWriteFormulaRepository repository,
                                      ITemplateRepository templateRepository,
                                      ICredentialRepository credential,
                                      IStringLocalizer stringLocalizer,
                                      IMapper mapper)
        {
            _logger = logger;
            _connection = connection;
            _repository = repository;
            _templateRepository = templateRepository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// Lists the formulas of one owner whose timing flags match the request, one page at a
        /// time.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] FormulaPagingRequest request)
        {
            // ApplyTime and request.Timing are combined with a bitwise AND. A formula matches when
            // the AND differs from the integer value of ApplyTiming.None, so any shared flag bit
            // is enough.
            Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Owner == request.Owner
                && (e.ApplyTime & request.Timing) != (int)ApplyTiming.None;
            var results = await _repository.GetWriteFormulaListAsync(condition, request);
            // The pagination header is built from the repository result before that result is
            // mapped to the short resource list.
            Response.Headers.AddXPagination(results);
            var resources = _mapper.Map<IList<ShortWriteFormulaResource>>(results);
            return Ok(resources);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}", Name = nameof(GetWriteFormula))]
        public async Task<IActionResult> GetWriteFormula(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Non-positive ids are rejected before any repository call.
            if (id <= 0) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            var entity = await _repository.GetWriteFormulaEntityAsync(id);
            if (entity is null) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            // A stored AstQuery is first decompressed and then reverse-translated with the
            // injected translator to rebuild the entity for output. An entity without an AstQuery
            // is only formatted.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressUpdateFormulaEntityAsync(entity, 30).ConfigureAwait(continueOnCapturedContext: false);
                await _repository.ReverseUpdateFormulaEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);
            }
            // Runs on both branches, after the AST handling and before mapping to the response
            // resource.
            await _repository.SynchronizeUpdateEntityAsync(entity);
            var resource = _mapper.Map<WriteFormulaResource>(entity);
            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = nameof(AddWriteFormula))]
        public async Task<IActionResult> AddWriteFormula([FromBody] WriteFormulaResource formulaResource)
        {
            // Set when the request copies an existing formula, so the parse, AST check and
            // compression steps below are skipped for the copy.
            var copyFormula = false;
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            WriteFormulaEntity entity = null;
            // A positive From means copy. The source must exist, and the loaded entity itself
            // becomes the new entity, with its stored fields and Id kept.
            if (formulaResource.From > 0)
            {
                Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id == formulaResource.From;
                if (!await _repository.CheckConflictAsync(condition)) return NotFound(_stringLocalizer.GetString(LoggingEvents.FromNotExist, CoreString.WriteFormula));
                var from = await _repository.GetWriteFormulaEntityAsync(formulaResource.From).ConfigureAwait(continueOnCapturedContext: false);
                entity = from;
                copyFormula = true;
            }
            else
            {
                entity = _mapper.Map<WriteFormulaEntity>(formulaResource);
                // Clears any Id sent by the client, so the mapped branch passes the entity.Id == 0
                // guard of the name check below.
                entity.Id = 0;
            }
            entity.CreateUser = profile.Id;
            // Local server time, not UTC.
            entity.CreateDate = System.DateTime.Now;
            var conflict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            // A credential conflict blocks every type except CronJob. CronJob formulas proceed
            // even when Validate returns a conflict.
            if (conflict != null && entity.Type != (int)WriteFormulaType.CronJob)
            {
                return Conflict(conflict);
            }
            if (entity.Type != (int)WriteFormulaType.CronJob)
            {
                // Looks for another formula of the same owner with the same name. The e.Id !=
                // entity.Id term keeps the entity from matching itself.
                Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner;
                // Runs only when entity.Id is 0, which holds for the mapped branch.
                if (entity.Id == 0 && await _repository.CheckConflictAsync(condition))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WriteFormula));
                }
            }
            if (!copyFormula)
            {
                // Parsing must succeed before the AST command check. The first non-null conflict
                // is returned, and nothing is added in that case.
                conflict = await _repository.ParseUpdateFormulaEntityAsync(entity);
                if (conflict != null) return Conflict(conflict);
                conflict = await _repository.CheckUpdateFormulaEntityAstCommandAsync(entity);
                if (conflict != null) return Conflict(conflict);
            }
            await _repository.AddWriteFormula(entity);
            if (!copyFormula)
            {
                // Compression runs after AddWriteFormula and only for a new, non-copied formula.
                await _repository.CompressUpdateFormulaEntityAsync(entity);
            }
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.WriteFormula),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            // The log entry joins the same pending changes, so the formula and its log are
            // committed together by SaveAsync.
            await _repository.AddSystemLog(log);
            // SaveAsync returns the number of written rows; zero or less turns into a server error
            // instead of 201.
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.WriteFormula));
            var resource = _mapper.Map<WriteFormulaResource>(entity);
            _logger.LogInformation("WriteFormula {id} {name} create by {uid} {username} in {solution}",
                               resource.Id, resource.Name, profile.Id, profile.Name, profile.Solution);
            // entity.Id is read after SaveAsync and points the Location header at the
            // GetWriteFormula route.
            return CreatedAtRoute(nameof(GetWriteFormula), new { id = entity.Id }, resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteWriteFormula(int id)
        {
            Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id == id;
            // Existence is checked before loading, so the entity used below is not null.
            if (!await _repository.CheckConflictAsync(condition)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            var entity = await _repository.GetWriteFormulaEntityAsync(id).ConfigureAwait(continueOnCapturedContext: false);
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var conflict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            // Same CronJob exception as in create: a credential conflict only blocks non-CronJob
            // formulas.
            if (conflict != null && entity.Type != (int)WriteFormulaType.CronJob) return Conflict(conflict);
            // Deletion and its log entry are staged, then committed together by SaveAsync.
            await _repository.DeleteWriteFormula(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.WriteFormula),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.WriteFormula));
            _logger.LogInformation("WriteFormula {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name,
                                           profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateWriteFormula(int id, [FromBody] WriteFormulaResource formulaResource)
        {
            // A null body or failed model validation returns 400 before any repository access.
            if (formulaResource == null || !ModelState.IsValid) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<WriteFormulaEntity>(formulaResource);
            // The record must exist with both the Id and the Owner taken from the mapped body. A
            // matching Id under a different owner gives 404.
            Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id == entity.Id && e.Owner == entity.Owner;
            if (!await _repository.CheckConflictAsync(condition)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            var conflict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (conflict != null && entity.Type != (int)WriteFormulaType.CronJob) return Conflict(conflict);
            // Name clash check against other formulas of the same owner, excluding this one.
            Expression<Func<WriteFormulaEntity, bool>> conflictCondition = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(conflictCondition))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.WriteFormula));
            }
            // Same validation pipeline as create: parse, then AST command check, with the first
            // conflict returned.
            conflict = await _repository.ParseUpdateFormulaEntityAsync(entity);
            if (conflict != null) return Conflict(conflict);
            conflict = await _repository.CheckUpdateFormulaEntityAstCommandAsync(entity);
            if (conflict != null) return Conflict(conflict);
            await _repository.UpdateWriteFormula(entity);
            // Recompresses after staging the update, as create does for new formulas.
            await _repository.CompressUpdateFormulaEntityAsync(entity);
            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.WriteFormula), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WriteFormula));
            _logger.LogInformation("WriteFormula {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name,
                                           profile.Id, profile.Name, profile.Solution);
            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckWriteFormulaSql(int id, [FromBody] WriteFormulaResource formulaResource)
        {
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<WriteFormulaEntity>(formulaResource);
            // The entity gets int.MaxValue as its Id, and every source and relation is given that
            // Id as Owner so they refer to the same entity.
            entity.Id = int.MaxValue;
            foreach (var source in entity.Sources) source.Owner = entity.Id;
            // Relations are numbered by list position, so three relations get Ids 0, 1 and 2.
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                relation.Id = i;
                relation.Owner = entity.Id;
            }
            var conflict = await _repository.ParseUpdateFormulaEntityAsync(entity);
            if (conflict != null) return Conflict(conflict);
            conflict = await _repository.CheckUpdateFormulaEntityAstCommandAsync(entity);
            if (conflict != null) return Conflict(conflict);
            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/seq")]
        public async Task<IActionResult> UpdateWriteFormulaSeq(int id, [FromBody] ShortWriteFormulaResource request)
        {
            Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(condition)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            // The route id overwrites the body Id before mapping, so the entity always targets the
            // formula found by the check above.
            request.Id = id;
            var entity = _mapper.Map<WriteFormulaEntity>(request);
            // Owner and Type here come from the posted short resource, not from the stored record.
            var conflict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (conflict != null && entity.Type != (int)WriteFormulaType.CronJob) return Conflict(conflict);
            await _repository.UpdateWriteFormulaSeq(entity);
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.WriteFormula));
            _logger.LogInformation("WriteFormula {id} {name} update Seq {seq} by {uid} {username} in {solution}",
                                           entity.Id, entity.Name, request.Seq, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateWriteFormulaState(int id, [FromQuery] int state)
        {
            Expression<Func<WriteFormulaEntity, bool>> condition = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(condition)) return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            var entity = await _repository.GetWriteFormulaEntityAsync(id).ConfigureAwait(continueOnCapturedContext: false);
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var conflict = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (conflict != null && entity.Type != (int)WriteFormulaType.CronJob) return Conflict(conflict);
            // The id and state go straight to PatchWriteFormulaAsync.
            await _repository.PatchWriteFormulaAsync(id, state);
            await _repository.SaveAsync();
            return Ok();
        }

        /// <summary>
        /// No DesignerFilter applies here. Runs a stored formula against the posted JSON inside a
        /// separate work scope.
        /// </summary>
        [HttpPost("{id}/invoke")]
        public async Task<IActionResult> InvokeWriteFormula(int id, [FromQuery] int templateId, [FromBody] JObject data, [FromServices] IWorkScope workScope)
        {
            var entity = await _repository.GetWriteFormulaEntityAsync(id).ConfigureAwait(continueOnCapturedContext: false);
            // A missing formula returns 409 Conflict here, not 404.
            if (entity is null) return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WriteFormula));
            // The formula must belong to the template named in the query.
            if (entity.Owner != templateId) return Conflict(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            // A disabled formula, or one with no stored AstQuery, cannot be invoked.
            if (entity.State == false || entity.AstQuery == null) return Conflict(_stringLocalizer.GetString(LoggingEvents.FormulaInvokeDisable, entity.Name));
            var profile = ((Models.UserPrincipal)HttpContext.User).Profile;
            try
            {
                // The work scope is prepared before execution: it takes over the current
                // connection key and the caller's profile. Its context gets the posted data as
                // Param, templateId as TemplateId, and 0 for RecordId and ActivityId.
                workScope.DbConnection.Key = _connection.Key;
                workScope.UserContextAccessor.Config(profile);
                workScope.WorkContextProvider.Config(p =>
                {
                    p.Param = data;
                    p.TemplateId = templateId;
                    p.RecordId = 0;
                    p.ActivityId = 0;
                });
                // The repository is resolved from the scope's own service provider, not the
                // injected _repository, so execution uses the instance built inside the configured
                // scope.
                var repository = (IWriteFormulaRepository)workScope.ServiceProvider.GetService(typeof(IWriteFormulaRepository));
                await repository.ExecuteFormulaEntityAstAsync(entity, workScope).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch(System.Exception ex)
            {
                // Any exception is logged with the formula name and id and returned to the caller
                // as 409 with the localized invoke-failed message.
                _logger.LogError(ex, string.Format("Failed to execute write formula {0}, id={1}", entity.Name, entity.Id));
                return Conflict(_stringLocalizer.GetString(LoggingEvents.FormulaInvokeFailed, entity.Name));
            }
            finally
            {
                // Runs on success and on failure, so the scope is disposed before either response
                // is returned.
                workScope?.Dispose();
            }
            return Ok();
        }
    }
}
