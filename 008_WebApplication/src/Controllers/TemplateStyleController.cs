/*
 * Exposes HTTP endpoints under api/v1/templateformats to create, read, update, delete, reorder and
 * change the state of style action entities. Each write handler maps or loads the entity, then
 * validates the caller's template credential against the entity's Owner. Create and update also
 * check for a name clash, parse the entity, then add or update and compress it. The write handlers
 * then queue a system log where they have one, call SaveAsync last, and judge success by its
 * returned count. The read handler turns a stored filter back into output form.
 */
using System;
using AutoMapper;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using WebApplication.Models;
using WebApplication.Filters;
using Microsoft.AspNetCore.Mvc;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 面板风格特征
    /// </summary>
    [ApiController]
    [Route("api/v1/templateformats")]
    [Produces("application/json")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateStyleController : Controller
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ITemplateStyleRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        /// <summary>
        /// All four dependencies come from dependency injection; per-action services such as the
        /// credential repository and translator are injected into the action through FromServices
        /// instead.
        /// </summary>
        public TemplateStyleController(ILogger<TemplateActionController> logger, ITemplateStyleRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 添加样式条件
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> CreateStyleAction([FromBody]TemplateStyleActionResource resource, [FromServices] ICredentialRepository credential)
        {
            // The cast requires the authenticated principal to be a UserPrincipal; any other
            // principal type throws InvalidCastException here.
            UserContext user = ((UserPrincipal)this.HttpContext.User).Profile;
            TemplateStyleActionEntity item = _mapper.Map<TemplateStyleActionEntity>(resource);
            // Any id sent in the body is discarded, so a client cannot choose or overwrite an
            // existing row through this endpoint.
            item.Id = 0;

            // Validate returns null when the user may act on this owner; any non-null detail is
            // sent back as a 409 response.
            var error_details = await credential.Validate(user.Id, item.Owner, CredentialType.Template);
            if (error_details != null)
                return Conflict(error_details);

            // Matches another row with the same Name and Owner, for example an existing "Red"
            // under owner 5 when creating "Red" for owner 5, which yields a 409 name conflict.
            Expression<Func<TemplateStyleActionEntity, bool>> exp = e => e.Id != item.Id && e.Name == item.Name && e.Owner == item.Owner;
            if (item.Id == 0 && await _repository.CheckConflictAsync(exp))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateStyle));

            // ParseEntityAsync reports problems as a string; null or empty means the entity parsed
            // and the handler continues.
            error_details = await _repository.ParseEntityAsync(item);
            if (!string.IsNullOrEmpty(error_details))
                return Conflict(error_details);

            // The entity is added and compressed before the log entry is built, and SaveAsync only
            // runs after all three steps.
            await _repository.AddStyleActionAsync(item);
            await _repository.CompressEntityAsync(item);
            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.TemplateStyle), ObjectId = item.Id, ObjectName = item.Name };
            await _repository.AddSystemLog(log);

            // A save count of zero or less is treated as nothing persisted and reported through
            // ServerError.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.TemplateStyle));

            // The response body is mapped from the saved item, and CreatedAtRoute uses the
            // GetStyleAction route with item.Id to build the Location header.
            var retuen_resource = _mapper.Map<TemplateStyleActionResource>(item);
            _logger.LogInformation("StyleAction {id} {name} create by {uid} {username} in {solution}", retuen_resource.Id, retuen_resource.Name, user.Id, user.Name, user.Solution);

            return CreatedAtRoute("GetStyleAction", new { id = item.Id }, retuen_resource);
        }

        /// <summary>
        /// 获取条件
        /// </summary>
        /// <param name="id">条件ID</param>
        /// <returns></returns>
        [HttpGet("{id}", Name = "GetStyleAction")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> GetStyleAction([FromRoute]int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Ids of zero or below are rejected with 400 before any lookup.
            if (id <= 0)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var entity = await _repository.GetEntityAsync<TemplateStyleActionEntity>(e => e.Id == id);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateStyle));

            // Only entities with an AstFilter are decompressed and then reversed through the
            // translator. Decompression comes first, so the translator works on the expanded form.
            // Entities without a filter only get FormatEntityOutput.
            if (entity.AstFilter != null)
            {
                await _repository.DecompressEntityAsync(entity);
                await _repository.ReverseEntityAsync(entity, translator);
            }
            else _repository.FormatEntityOutput(entity);

            var resource = _mapper.Map<TemplateStyleActionResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        ///  更新样式条件
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="resource">action</param>
        /// <returns></returns>
        [HttpPut("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStyleAction(int id, [FromBody]TemplateStyleActionResource resource, [FromServices] ICredentialRepository credential)
        {
            UserContext user = ((UserPrincipal)this.HttpContext.User).Profile;
            TemplateStyleActionEntity item = _mapper.Map<TemplateStyleActionEntity>(resource);
            // The route id overrides any id in the body, so the URL decides which row is updated.
            item.Id = id;
            var error_details = await credential.Validate(user.Id, item.Owner, CredentialType.Template);
            if (error_details != null)
                return Conflict(error_details);

            // Excluding the row's own id lets an update keep its current name. For example, row 7
            // named "Red" does not clash with itself, but it does clash with a different row named
            // "Red" under the same owner.
            Expression<Func<TemplateStyleActionEntity, bool>> exp = e => e.Id != item.Id && e.Name == item.Name && e.Owner == item.Owner;
            if (await _repository.CheckConflictAsync(exp))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.TemplateStyle));

            error_details = await _repository.ParseEntityAsync(item);
            if (!string.IsNullOrEmpty(error_details))
                return Conflict(error_details);

            // Update follows the same parse, write, compress and log order as create, so both
            // paths store the entity in the same form.
            await _repository.UpdateStyleActionAsync(item);
            await _repository.CompressEntityAsync(item);
            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.TemplateStyle), ObjectId = item.Id, ObjectName = item.Name };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateStyle));

            return Ok();
        }

        /// <summary>
        ///  删除条件
        /// </summary>
        /// <param name="id">条件ID</param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteStyleAction(int id, [FromServices] ICredentialRepository credential)
        {
            // CheckConflictAsync is used here as an existence test; false means no row has this
            // id, giving 404.
            Expression<Func<TemplateStyleActionEntity, bool>> exp = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(exp))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateStyle));
            // The entity is loaded with tracking enabled before it is handed to DeleteEntityAsync.
            TemplateStyleActionEntity item = await _repository.GetEntityAsync<TemplateStyleActionEntity>(e => e.Id == id, tracking: true);
            UserContext user = ((UserPrincipal)this.HttpContext.User).Profile;
            // The credential is checked against the stored Owner, so a caller cannot delete
            // another owner's row by supplying a different owner.
            var error_details = await credential.Validate(user.Id, item.Owner, CredentialType.Template);
            if (error_details != null)
                return Conflict(error_details);

            await _repository.DeleteEntityAsync(item);
            var log = new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.TemplateStyle), ObjectId = item.Id, ObjectName = item.Name };
            await _repository.AddSystemLog(log);

            // The delete and its log entry are committed together by this single SaveAsync call.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.TemplateStyle));

            // Item is still read after deletion, because the loaded object keeps its Id and Name
            // for the log line.
            _logger.LogInformation("StyleAction {id} {name} delete by {uid} {username} in {solution}", item.Id, item.Name, user.Id, user.Name, user.Solution);

            return Ok();
        }

        /// <summary>
        /// 更新可视化样式条件顺序
        /// </summary>
        /// <param name="id">条件ID</param>
        /// <param name="seq"></param>
        /// <returns></returns>
        [HttpPut("{id}/seq")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStyleActionSeq(int id, [FromQuery]int seq, [FromServices] ICredentialRepository credential)
        {
            // The same existence test as in delete guards the reorder, returning 404 for unknown
            // ids.
            Expression<Func<TemplateStyleActionEntity, bool>> exp = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(exp))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateStyle));

            UserContext user = ((UserPrincipal)this.HttpContext.User).Profile;
            // Tracking is off here, so setting Seq on this object reaches the store only through
            // UpdateStyleActionSeqAsync.
            TemplateStyleActionEntity item = await _repository.GetEntityAsync<TemplateStyleActionEntity>(e => e.Id == id, tracking: false);
            // The new position comes from the query string; for example, PUT
            // api/v1/templateformats/7/seq?seq=3 sets Seq of row 7 to 3.
            item.Seq = seq;
            var error_details = await credential.Validate(user.Id, item.Owner, CredentialType.Template);
            if (error_details != null)
                return Conflict(error_details);

            await _repository.UpdateStyleActionSeqAsync(item);
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.TemplateStyle));

            // Only the reorder writes an information log; it records the new Seq along with the
            // user and solution.
            _logger.LogInformation("Style actoin {id} {name} set {seq} by {uid} {username} in {solution}", item.Id, item.Name, item.Seq, user.Id, user.Name, user.Solution);

            return Ok();
        }

        /// <summary>
        /// 更新可视化样式条件状态
        /// </summary>
        /// <param name="id">条件ID</param>
        /// <param name="state"></param>
        /// <returns></returns>
        [HttpPut("{id}/state")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateStyleActionState(int id, [FromQuery]int state, [FromServices] ICredentialRepository credential)
        {
            // The same existence check returns 404 before the entity is loaded for its Owner.
            Expression<Func<TemplateStyleActionEntity, bool>> exp = e => e.Id == id;
            if (!await _repository.CheckConflictAsync(exp))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.TemplateStyle));

            UserContext user = ((UserPrincipal)this.HttpContext.User).Profile;
            // The entity is loaded only to read its Owner for the credential check; the state
            // change itself is applied by id.
            TemplateStyleActionEntity item = await _repository.GetEntityAsync<TemplateStyleActionEntity>(e => e.Id == id);
            var error_details = await credential.Validate(user.Id, item.Owner, CredentialType.Template);
            if (error_details != null)
                return Conflict(error_details);

            // The state value from the query string is passed with the id directly to the
            // repository, without changing the loaded entity.
            await _repository.PatchStyleActionAsync(id, state);
            await _repository.SaveAsync();

            return Ok();
        }

    }
}
