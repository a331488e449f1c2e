/*
 * Serves JSON endpoints under api/v1/templatelabels to read, create, delete, update and change the
 * state of template labels, with JWT bearer authentication and token and exception filters applied
 * to every action. Each write action follows the same order. It first checks the input or that the
 * label exists. Next it asks the credential repository whether the requestor may act on the
 * label's owner, then looks for a name clash within that owner. Finally it stages the change and a
 * system log entry in the label repository and calls SaveAsync once, treating a non-positive count
 * as a server error.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.Resources;
using AutoMapper;
using System.Linq.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.DomainModels;
using System.Threading.Tasks;

using c = Renvevio.DomainModels.CoreString;

using p = WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{


    [ApiController]
    [Route("api/v1/templatelabels")]
    [Produces("application/json", new string[] { })]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(p.TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(p.KnownExceptionFilterAttribute), IsReusable = true)]
    public class TemplateLabelController : Controller
    {
        #region Private Fields     

        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _localizer;
        private readonly ICredentialRepository _credential;
        private readonly ITemplateLabelRepository _repository;



        #endregion Private Fields
        #region Public Constructors
        // All five dependencies come from dependency injection and are stored as given, with no
        // null checks.
        public TemplateLabelController(
            ILogger<TemplateLabelController> logger,
            ITemplateLabelRepository repository,
            ICredentialRepository credential,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _localizer = stringLocalizer;
            _mapper = mapper;
        }

        #endregion Public Constructors
        #region Action Metheds / Web APIs    
        [HttpGet("{id}", Name = "GetTemplateLabel")]
        public async Task<IActionResult> GetTemplateLabel(int id)
        {
            // Ids of zero or below, such as 0 or -3, get a 400 before any repository lookup.
            if (id <= 0) return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));

            var entity = await _repository.GetEntityAsync<TemplateLabelEntity>(e => e.Id == id);
            // A null result means no label has this id, so the response is a 404 whose localized
            // message names the label type.
            if (entity == null) return NotFound(_localizer.GetString(LoggingEvents.NotExist, c.TemplateLabel));

            var resource = _mapper.Map<TemplateLabelResource>(entity);

            return Ok(resource);
        }

        // DesignerFilterAttribute runs for this action in addition to the two filters declared on
        // the class.
        [TypeFilter(typeof(p.DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "AddTemplateLabel")]
        public async Task<IActionResult> AddTemplateLabel([FromBody] TemplateLabelResource resource)
        {
            // The cast throws InvalidCastException if the authenticated principal is not a
            // UserPrincipal.
            var requestor = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateLabelEntity>(resource);
            // Forcing Id to 0 discards any id the client sent, so the mapped entity is always
            // treated as a new row.
            entity.Id = 0;

            // A null message means the requestor may manage templates of this owner; any other
            // value is returned as the body of a 409.
            var conflictMessage = await _credential.Validate(requestor.Id, entity.Owner, CredentialType.Template);
            if (conflictMessage != null) return Conflict(conflictMessage);


            // With entity.Id set to 0, the first clause excludes only rows whose Id is 0. Any
            // stored label with the same owner and name therefore counts as a clash.
            Expression<Func<TemplateLabelEntity, bool>> nameValidation = e =>
                            e.Id != entity.Id
                            && e.Name == entity.Name
                            && e.Owner == entity.Owner
                            ;


            // CheckConflictAsync returns true when some row matches the expression, which here
            // means the name is already taken under this owner.
            if (entity.Id == 0 && await _repository.CheckConflictAsync(nameValidation))
                return Conflict(_localizer.GetString(LoggingEvents.NameConflict, c.TemplateLabel));

            await _repository.AddLabelAsync(entity);
            var log = new LogEntity()
            {
                Operation = _localizer.GetString(c.OpObjectCreate, c.TemplateLabel),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);


            // SaveAsync returns a count, and zero or less is reported as a failed insert.
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_localizer.GetString(LoggingEvents.AddServerError, c.TemplateLabel));

            var result = _mapper.Map<TemplateLabelResource>(entity);
            _logger.LogInformation("template label {id} {name} create by {uid} {username} in {solution}", result.Id, result.Name, requestor.Id, requestor.Name, requestor.Solution);
            // The Location header is built from the GetTemplateLabel route with the new id, for
            // example api/v1/templatelabels/15, and is sent with a 201 and the mapped resource.
            return CreatedAtRoute("GetTemplateLabel", new { id = entity.Id }, result);
        }

        [TypeFilter(typeof(p.DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteTemplateLabel")]
        public async Task<IActionResult> DeleteTemplateLabel(int id)
        {
            // Existence is checked first, so a missing id yields a 404 before the credential check
            // can yield a 409.
            Expression<Func<TemplateLabelEntity, bool>> idValidation = e => e.Id == id;

            bool existed = await _repository.CheckConflictAsync(idValidation);
            if (!existed) return NotFound(_localizer.GetString(LoggingEvents.NotExist, c.TemplateLabel));

            // The projection loads only Id, Owner and Name. Tracking is turned on so this instance
            // can be handed to DeleteEntityAsync.
            var entity = await _repository.GetEntityAsync<TemplateLabelEntity>(
                e => e.Id == id,
                e => new TemplateLabelEntity() { Id = e.Id, Owner = e.Owner, Name = e.Name },
                tracking: true);

            var requestor = ((UserPrincipal)HttpContext.User).Profile;
            var conflictMessage = await _credential.Validate(requestor.Id, entity.Owner, CredentialType.Template);
            if (conflictMessage != null) return Conflict(conflictMessage);


            await _repository.DeleteEntityAsync(entity);
            var log = new LogEntity()
            {
                Operation = _localizer.GetString(c.OpObjectDelete, c.TemplateLabel),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0) return this.ServerError(_localizer.GetString(LoggingEvents.DeleteServerError, c.TemplateLabel));

            _logger.LogInformation("template label {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.Name, requestor.Id, requestor.Name, requestor.Solution);
            return Ok();
        }

        [TypeFilter(typeof(p.DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateTemplateLabel")]
        public async Task<IActionResult> UpdateTemplateLabel(int id, [FromBody] TemplateLabelResource resource)
        {
            // A null body or failed model validation returns a 400 before any repository call.
            if (resource == null || !ModelState.IsValid) return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));

            // The label must match both the route id and the owner in the body. For example, label
            // 7 owned by 3 but sent with Owner 4 gets a 404 rather than being moved to owner 4.
            Expression<Func<TemplateLabelEntity, bool>> idValidation = e => e.Id == id && e.Owner == resource.Owner;

            bool existed = await _repository.CheckConflictAsync(idValidation);
            if (!existed) return NotFound(_localizer.GetString(LoggingEvents.NotExist, c.TemplateLabel));

            var requestor = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<TemplateLabelEntity>(resource);
            // The route id overrides any Id in the body, so the update always targets the label
            // addressed by the URL.
            entity.Id = id;

            var conflictMessage = await _credential.Validate(requestor.Id, entity.Owner, CredentialType.Template);
            if (conflictMessage != null) return Conflict(conflictMessage);

            // Excluding the label's own Id lets an update keep its current name, while still
            // rejecting a name used by another label of the same owner.
            Expression<Func<TemplateLabelEntity, bool>> nameValidation = e =>
                            e.Owner == entity.Owner
                            && e.Id != entity.Id
                            && e.Name == entity.Name
                            ;
            var equals = await _repository.CheckConflictAsync(nameValidation);
            if (equals) return Conflict(_localizer.GetString(LoggingEvents.NameConflict, c.TemplateLabel));

            await _repository.UpdateLabelAsync(entity);
            var log = new LogEntity()
            {
                Operation = _localizer.GetString(c.OpObjectUpdate, c.TemplateLabel),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // As with create and delete, a non-positive save count becomes a server error, and
            // success returns 200 with no body.
            if (await _repository.SaveAsync() <= 0) return this.ServerError(_localizer.GetString(LoggingEvents.UpdateServerError, c.TemplateLabel));

            _logger.LogInformation("template label {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, requestor.Id, requestor.Name, requestor.Solution);
            return Ok();
        }

        [TypeFilter(typeof(p.DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/state")]
        public async Task<IActionResult> UpdateTemplateLabelState(int id, [FromQuery] int state)
        {
            // This existence check and the fetch below both return 404, so a label removed between
            // the two calls is also reported as missing.
            Expression<Func<TemplateLabelEntity, bool>> idValidation = e => e.Id == id;

            bool existed = await _repository.CheckConflictAsync(idValidation);
            if (!existed) return NotFound(_localizer.GetString(LoggingEvents.NotExist, c.TemplateLabel));

            var entity = await _repository.GetEntityAsync<TemplateLabelEntity>(e => e.Id == id);
            if (entity == null) return NotFound(_localizer.GetString(LoggingEvents.NotExist, c.TemplateLabel));

            var requestor = ((UserPrincipal)HttpContext.User).Profile;
            // The credential check uses the stored owner, because this action receives no body.
            var conflictMessage = await _credential.Validate(requestor.Id, entity.Owner, CredentialType.Template);
            if (conflictMessage != null) return Conflict(conflictMessage);

            // The state value comes from the query string, as in PUT
            // api/v1/templatelabels/7/state?state=2, and no range check is applied before it
            // reaches the repository.
            await _repository.PatchTemplateLabelAsync(id, state);
            await _repository.SaveAsync();

            return Ok();
        }




        #endregion Action Metheds
    }
}
