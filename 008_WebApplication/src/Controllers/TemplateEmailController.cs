/*
 * Exposes CRUD and helper endpoints for template emails over a bearer-authenticated JSON API,
 * delegating storage, parsing and query work to the template email repository. Each write action
 * follows the same sequence: an existence check, an owner credential check, validation, the
 * repository change, a system log entry, and one SaveAsync whose count decides between success and
 * a server error. Stored AST queries are compressed after every add or update and decompressed
 * again before they are read back or run. The output endpoint runs a template's SQL statement
 * against request data and returns the rows together with the workflow recipients.
 */
using AutoMapper;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action first passes the class-level token and known-exception filters. Actions that
    /// change data also carry DesignerFilterAttribute, so the read and output endpoints are
    /// reachable without it.
    /// </summary>
    [ApiController]
    [Route("api/v1/templateemails")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateEmailController : Controller
    {
        /// <summary>
        /// All five dependencies are injected once per controller instance and are never
        /// reassigned.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _localizer;
        private readonly ICredentialRepository _credential;
        private readonly ITemplateEmailRepository _repository;

        public TemplateEmailController(ILogger<TemplateEmailController> logger, ITemplateEmailRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _localizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet("{id}", Name = "GetTemplateEmail")]
        public async Task<IActionResult> GetTemplateEmail(int id, [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // Ids start at 1, so zero and negative ids are rejected before any repository call.
            if (id <= 0) { return BadRequest(_localizer.GetString(LoggingEvents.ParameterError)); }

            Expression<Func<TemplateEmailEntity, bool>> condition = e => e.Id == id;
            TemplateEmailEntity entity = await _repository.GetEmailAsync(condition, false);
            if (entity == null) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }

            // The query is decompressed before the reverse translation because the translator
            // works on the stored AST. Templates without a query skip both steps and map straight
            // to the resource.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, 30);
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }

            TemplateEmailResource resource = _mapper.Map<TemplateEmailResource>(entity);

            return Ok(resource);
        }

        [HttpPost(Name = "AddTemplateEmail")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> AddTemplateEmail([FromBody] TemplateEmailResource resource)
        {
            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            bool copy = false; TemplateEmailEntity entity;
            // A positive From selects the copy path: the source template is loaded as the new
            // entity, and the request's other fields are ignored.
            if (resource.From > 0)
            {
                Expression<Func<TemplateEmailEntity, bool>> exist = e => e.Id == resource.From;
                if (!await _repository.CheckConflictAsync(exist)) { return NotFound(_localizer.GetString(LoggingEvents.FromNotExist, CoreString.TemplateEmail)); }

                entity = await _repository.GetEntityAsync<TemplateEmailEntity>(e => e.Id == resource.From);
                copy = true;
            }
            else
            {
                entity = _mapper.Map<TemplateEmailEntity>(resource);
                // The client-supplied Id is discarded so the store assigns one. This also lets the
                // name-conflict check below run, since it only applies while Id is still default.
                entity.Id = default;
            }

            //檢查資料完整性 檢查企業防火牆 檢查樣板郵件參數
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;
            // Validate returns null when the user may manage templates of this owner, and
            // otherwise the refusal text sent back as 409.
            string message = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (message != null) { return Conflict(message); }

            // Names must be unique per owner. The Id exclusion matters only when the entity
            // already has an Id; on the copy path it keeps the source's Id, so this check is
            // skipped there.
            Expression<Func<TemplateEmailEntity, bool>> condition = e => e.Id != entity.Id && e.Name == entity.Name && e.Owner == entity.Owner;
            if (entity.Id == default && await _repository.CheckConflictAsync(condition)) { return Conflict(_localizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateEmail)); }

            // A copied entity came from storage and was parsed and checked when it was saved, so
            // only a freshly mapped entity goes through parsing and the AST command check.
            if (!copy)
            {
                message = await _repository.ParseEntityAsync(entity);
                if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }

                message = await _repository.CheckEmailEntityAstCommandAsync(entity, profile);
                if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }
            }

            // The entity is added before compression so that the stored form, not the parsed
            // objects, is what SaveAsync persists along with the log entry.
            await _repository.AddEmailAsync(entity);
            await _repository.CompressEntityAsync(entity);

            LogEntity log = new LogEntity() { Operation = _localizer.GetString(CoreString.OpObjectCreate, CoreString.TemplateEmail), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            // One SaveAsync commits the entity and its log together. A count of zero or less is
            // treated as a failed insert.
            if (await _repository.SaveAsync() <= 0) { return this.ServerError(_localizer.GetString(LoggingEvents.AddServerError, CoreString.TemplateEmail)); }
            TemplateEmailResource result = _mapper.Map<TemplateEmailResource>(entity);
            _logger.LogInformation("template email {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, profile.Id, profile.Name, profile.Solution);

            // The Location header points at the GetTemplateEmail route with the new id.
            return CreatedAtRoute("GetTemplateEmail", new { Id = entity.Id }, result);
        }

        [HttpDelete("{id}", Name = "DeleteTemplateEmail")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteTemplateEmail(int id)
        {
            Expression<Func<TemplateEmailEntity, bool>> exist = e => e.Id == id;
            // The existence check runs first so that a missing id gives 404 rather than a null
            // entity in the credential check below.
            if (!await _repository.CheckConflictAsync(exist)) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }

            // Only Id, Owner and Name are loaded: enough to authorize against the stored owner and
            // to fill the log entry.
            TemplateEmailEntity entity = await _repository.GetEntityAsync<TemplateEmailEntity>(e => e.Id == id, e => new TemplateEmailEntity { Id = e.Id, Owner = e.Owner, Name = e.Name }, true);

            //檢查企業防火牆
            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            string message = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (message != null) { return Conflict(message); }

            await _repository.DeleteEntityAsync(entity);

            LogEntity log = new LogEntity() { Operation = _localizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateEmail), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) { return this.ServerError(_localizer.GetString(LoggingEvents.DeleteServerError, CoreString.TemplateEmail)); }
            _logger.LogInformation("template email {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [HttpPut("{id}", Name = "UpdateTemplateEmail")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateEmail(int id, [FromBody] TemplateEmailResource resource)
        {
            if (resource == null || !ModelState.IsValid) { return BadRequest(_localizer.GetString(LoggingEvents.ParameterError)); }

            // The record must already belong to the owner in the body. A body naming a different
            // owner gets 404, so an update cannot move a template to another owner.
            Expression<Func<TemplateEmailEntity, bool>> exist = e => e.Id == id && e.Owner == resource.Owner;
            if (!await _repository.CheckConflictAsync(exist)) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }

            //檢查資料完整性 檢查企業防火牆
            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            // The entity is rebuilt from the body, and the route id overrides any Id in it.
            TemplateEmailEntity entity = _mapper.Map<TemplateEmailEntity>(resource);
            entity.Id = id;
            string message = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (message != null) { return Conflict(message); }

            Expression<Func<TemplateEmailEntity, bool>> condition = e => e.Owner == entity.Owner && e.Id != entity.Id && e.Name == entity.Name;
            // This excludes the template's own row, so keeping the same name is not a conflict.
            if (await _repository.CheckConflictAsync(condition)) { return Conflict(_localizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateEmail)); }

            // Parsing comes before the AST command check because the check uses what parsing
            // produces. Either one returning non-blank text stops the update with 409.
            message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }

            message = await _repository.CheckEmailEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }

            await _repository.UpdateEmailAsync(entity);
            await _repository.CompressEntityAsync(entity);

            LogEntity log = new LogEntity() { Operation = _localizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateEmail), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) { return this.ServerError(_localizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateEmail)); }
            _logger.LogInformation("template email {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [HttpPut("{id}/seq", Name = "UpdateTemplateEmailSeq")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateEmailSeq(int id, [FromBody] ShortTemplateEmailResource request)
        {
            Expression<Func<TemplateEmailEntity, bool>> exist = e => e.Id == id && e.Owner == request.Owner;
            if (!await _repository.CheckConflictAsync(exist)) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }
            // The route id is copied into the request before mapping, so the entity passed to
            // UpdateTemplateEmailSeqAsync targets the checked record.
            request.Id = id;

            //更新排序 檢查企業防火牆
            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            TemplateEmailEntity entity = _mapper.Map<TemplateEmailEntity>(request);
            string message = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (message != null) { return Conflict(message); }

            await _repository.UpdateTemplateEmailSeqAsync(entity);
            if (await _repository.SaveAsync() <= 0) { return this.ServerError(_localizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateEmail)); }
            // Name and Seq in this log line come from the request body, not from the stored
            // record.
            _logger.LogInformation("template email {id} {name} set {seq} by {uid} {username} in {solution}", entity.Id, entity.Name, entity.Seq, profile.Id, profile.Name, profile.Solution);

            return Ok();
        }

        [HttpPut("{id}/state")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateTemplateEmailState(int id, [FromQuery]int state)
        {
            Expression<Func<TemplateEmailEntity, bool>> exist = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(exist)) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }

            // The owner is read from storage because this action takes no body to supply one.
            TemplateEmailEntity entity = await _repository.GetEntityAsync<TemplateEmailEntity>(e => e.Id == id, e => new TemplateEmailEntity { Id = e.Id, Owner = e.Owner, Name = e.Name }, true);

            //檢查企業防火牆
            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            string message = await _credential.Validate(profile.Id, entity.Owner, CredentialType.Template);
            if (message != null) { return Conflict(message); }

            // The state value from the query string is passed through as given, with no range
            // check in this action.
            await _repository.PatchTemplateEmailAsync(id, state);
            await _repository.SaveAsync();

            return Ok();
        }

        [HttpPost("{id}/check")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> CheckEmailCommand(int id, [FromBody] TemplateEmailResource resource)
        {
            // Unlike the GET action, id 0 is accepted here. Otherwise the id is unused: the check
            // works only on the body.
            if (id < 0) { return BadRequest(_localizer.GetString(LoggingEvents.ParameterError)); }

            //轉換資料模型 語法檢查 檢查服務
            TemplateEmailEntity entity = _mapper.Map<TemplateEmailEntity>(resource);
            string message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }

            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;
            message = await _repository.CheckEmailEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message)) { return Conflict(message); }

            return Ok();
        }

        [HttpPost("{id}/output")]
        public async Task<IActionResult> GetEmailOutput(int id, [FromQuery] EmailPagingRequest request, [FromBody] JObject data)
        {
            // This loads the full entity, because both the output query and the recipient lookup
            // below read from it.
            TemplateEmailEntity entity = await _repository.GetEntityAsync<TemplateEmailEntity>(e => e.Id == id);
            if (entity == null) { return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.TemplateEmail)); }

            UserContext profile = ((UserPrincipal)HttpContext.User).Profile;

            DataTable resources = new DataTable();
            // Only the Body part is decompressed, which is all the query execution needs.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, (int)ExpressionPart.Body);
            }

            // When no SQL statement results (no stored query, or some other kind of object), the
            // empty DataTable is returned as data.
            if (entity.ExpressionQueryObject is SqlStatement)
            {
                resources = await _repository.GetEmailEntityAstOutputAsync(entity, request, profile, data);
            }

            System.Collections.Generic.List<UserEntity> user = await _repository.GetEmailEntityWorkFlowAddressAsync(entity, request, profile);
            // Recipients are reduced to Id and Name so that no other user fields reach the
            // response.
            System.Collections.Generic.Dictionary<string, object> result = new System.Collections.Generic.Dictionary<string, object>()
            {
                { "data",resources },
                { "user", user.Select(e=>new IdNameUnitEntity { Id = e.Id, Name = e.Name }) }
            };

            // Because DateFormatString is set, date values are written in that year/month/day
            // pattern, without a time part. Property names are camelCased.
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd",
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // Content is called without a content type, so the header set here is what labels the
            // serialized string as UTF-8 JSON.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(result, settings));
        }
    }
}
