/*
 * Serves a bearer-protected REST API under api/v1/views to list, read, create, update, delete,
 * validate and preview views, which are ViewEntity records with Type 0. The write actions share
 * one path: map the incoming resource to an entity, reject name clashes with other views or with
 * data sheets, run the parse and command checks, make the repository calls and a system log entry,
 * and then call SaveAsync once. Only when SaveAsync returns a positive count is the view's
 * database table created or dropped. Error responses carry messages from the injected string
 * localizer.
 */
namespace WebApplication.Controllers
{
    using Filters;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Filters;
    using Microsoft.Extensions.Logging;
    using Models;
    using Newtonsoft.Json;
    using System.Threading.Tasks;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;
    using Renvevio.Logging;
    using Renvevio.Request;
    using Renvevio.Resources;

    /// <summary>
    /// Every action requires a Bearer token and runs through the token and known-exception filters.
    /// Every action except GetViewStructure also adds DesignerFilterAttribute.
    /// </summary>
    [Route("api/v1/views")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ViewController : Controller
    {
        private readonly ILogger _logger;
        private readonly AutoMapper.IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IViewRepository _repository;
        /// <summary>
        /// Used to check and look up DataView credentials, which UpdateView and DeleteView consult
        /// before changing a view.
        /// </summary>
        private readonly ICredentialRepository _credential;

        public ViewController(ILogger<ViewController> logger, IViewRepository repository, ICredentialRepository credential, IStringLocalizer stringLocalizer, AutoMapper.IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _credential = credential;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] ViewPagingRequest request)
        {
            // A missing request or failed model validation returns 400 before the repository is
            // queried.
            if (request == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // The page is mapped to short resources for the body, while its paging metadata goes
            // into a response header through AddXPagination.
            var page = await _repository.GetViewListAsync(request);
            var resources = _mapper.Map<System.Collections.Generic.IList<ShortViewResource>>(page);

            Response.Headers.AddXPagination(page);

            return Ok(resources);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}", Name = "GetView")]
        public async Task<IActionResult> GetView(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {

            // Only positive ids are accepted, so 0 and negative ids are rejected without a query.
            if (id <= 0)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // The Type == 0 filter limits the lookup to the views this controller manages, so a
            // record of another Type with this id is answered as not found.
            var entity = await _repository.GetViewAsync(e => e.Id == id && e.Type == 0);

            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            // The loaded entity is decompressed and then reverse-updated with the injected
            // translator, so the mapped resource reflects both steps.
            await _repository.DecompressEntityAsync(entity);
            await _repository.ReverseUpdateEntityAsync(entity, translator);
            var resource = _mapper.Map<ViewResource>(entity);

            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateView")]
        public async Task<IActionResult> CreateView([FromBody] ViewResource view)
        {
            if (view == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // The principal is cast to UserPrincipal, and its Profile supplies the creator id and
            // is passed to the command check and to table creation.
            var profile = ((HttpContext.User) as UserPrincipal).Profile;
            var entity = _mapper.Map<ViewEntity>(view);

            // Client-sent id, type, reserve flag and audit fields are overwritten, so a new view
            // starts with Id 0, Type 0, Reserve false and the caller as creator.
            entity.Id = 0;
            entity.Type = 0;
            entity.Reserve = false;
            entity.CreateUser = profile.Id;
            entity.CreateDate = System.DateTime.Now;

            // Because entity.Id is 0 at this point, the Id test only excludes an Id-0 record, so
            // any other Type-0 view with the same NativeName counts as a clash.
            System.Linq.Expressions.Expression<System.Func<ViewEntity, bool>> exist = e => e.Id != entity.Id && e.NativeName == entity.NativeName && e.Type == 0;

            if (await _repository.CheckConflictAsync(exist))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.View));

            // The NativeName must also differ from every data sheet Name, and a match returns 409
            // with the sheet message.
            if (await _repository.CheckConflictAsync<DataSheetEntity>(e => e.Name == entity.NativeName))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Sheet));

            // Both checks report problems as text: a null, empty or whitespace result means the
            // entity passed, and any other text becomes the 409 body.
            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            message = await _repository.CheckViewEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            await _repository.AddViewAsync(entity);
            await _repository.CompressEntityAsync(entity);

            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };

            await _repository.AddSystemLog(log);

            // A count of 0 or less is treated as failure and returns a server error before any
            // table is created.
            var result = await _repository.SaveAsync();

            if (result <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.View));

            // The view's table is created only after a successful save.
            await _repository.CreateViewTableAsync(entity, profile);

            _logger.LogInformation("view {id} {name} create by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);

            var saved = _mapper.Map<ShortViewResource>(entity);
            // The Location header points at the GetView route with the new id, and the body is the
            // short form of the saved entity.
            return CreatedAtRoute("GetView", new { id = entity.Id }, saved);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateView")]
        public async Task<IActionResult> UpdateView(int id, [FromBody] ViewResource resource)
        {
            if (resource == null)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var profile = ((HttpContext.User) as UserPrincipal).Profile;

            // The credential check is keyed by the caller's profile id and the Id in the request
            // body, and a non-null message blocks the update with 409.
            var message = await _credential.Validate(profile.Id, resource.Id, CredentialType.DataView);
            if (message != null)
                return Conflict(message);

            var entity = _mapper.Map<ViewEntity>(resource);
            // Type is forced to 0 so the updated entity stays within the set this controller
            // reads.
            entity.Type = 0;

            // CheckConflictAsync serves here as an existence test, and a false result gives 404.
            if (!await _repository.CheckConflictAsync<ViewEntity>(e => e.Id == entity.Id))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            // Since entity.Id is the view's own id, keeping its current name never clashes with
            // itself; for example, renaming view 7 to "Sales" fails only if another Type-0 view is
            // already named "Sales".
            if (await _repository.CheckConflictAsync<ViewEntity>(e => e.Id != entity.Id && e.NativeName == entity.NativeName && e.Type == 0))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.View));

            // A data sheet with the same name blocks the update unless that sheet's Id equals the
            // view's id.
            if (await _repository.CheckConflictAsync<DataSheetEntity>(e => e.Id != entity.Id && e.Name == entity.NativeName))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Sheet));

            message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            message = await _repository.CheckViewEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            // The stored version is loaded before UpdateViewAsync so that
            // UpdateTableFieldReferenceAsync receives both the old and the new entity.
            var oldViewEntity = await _repository.GetViewAsync(e => e.Id == entity.Id);
            if (oldViewEntity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            await _repository.UpdateViewAsync(entity, profile);
            await _repository.CompressEntityAsync(entity);
            await _repository.UpdateTableFieldReferenceAsync(oldViewEntity, entity);

            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };

            await _repository.AddSystemLog(log);

            var result = await _repository.SaveAsync();

            if (result <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.View));

            // After the save succeeds, the view's table is created again from the updated entity.
            await _repository.CreateViewTableAsync(entity, profile);

            _logger.LogInformation("view {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteView")]
        public async Task<IActionResult> DeleteView(int id, [FromServices] IDataSheetRepository dataSheetRepository)
        {
            // An unexpired DataView credential on this id, compared against UTC time, blocks
            // deletion with 409 naming the user who holds it.
            var credential = await _credential.Get(e => e.Target == id && e.Type == (int)CredentialType.DataView && e.ExpiredDate > System.DateTime.UtcNow);

            if (credential != null)
            {
                var username = await _credential.GetCredentialUser(credential);
                return Conflict(_stringLocalizer.GetString(LoggingEvents.LockConflict, username));
            }

            var entity = await _repository.GetViewAsync(e => e.Id == id && e.Type == 0, true, true);

            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            // A DataSheetEntity carrying only the view's Id and NativeName lets
            // CheckSheetReference look for references to the view, and a non-blank message stops
            // the delete.
            var dataSheet = new DataSheetEntity
            {
                Id = entity.Id,
                Name = entity.NativeName
            };

            var message = await dataSheetRepository.CheckSheetReference(dataSheet);

            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            await _repository.DeleteViewAsync(entity);

            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };

            await _repository.AddSystemLog(log);

            var result = await _repository.SaveAsync();

            if (result <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.View));

            // The table is dropped by entity.Name, not NativeName, and only after the delete was
            // saved.
            await _repository.DeleteViewTableAsync(entity.Name);

            // The profile is read here only for the log line.
            var profile = ((HttpContext.User) as UserPrincipal).Profile;
            _logger.LogInformation("view {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check", Name = "CheckViewSqlCommand")]
        public async Task<IActionResult> CheckViewSqlCommand(int id, [FromBody] ViewResource resource)
        {
            var profile = ((HttpContext.User) as UserPrincipal).Profile;
            var entity = _mapper.Map<ViewEntity>(resource);

            // The entity gets Id int.MaxValue, and its sources and relations point their Owner at
            // that id, so the checks can run on a view that is never saved.
            entity.Id = int.MaxValue;

            foreach (var s in entity.Sources) s.Owner = entity.Id;

            // Relations are numbered by position, so three relations get ids 0, 1 and 2.
            for (int i = 0; i < entity.Relations.Count; i++)
            {
                var r = entity.Relations[i];
                r.Id = i;
                r.Owner = entity.Id;
            }

            // These are the same two checks that create and update run, but nothing is stored, and
            // success returns 204.
            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            message = await _repository.CheckViewEntityAstCommandAsync(entity, profile);

            if (!string.IsNullOrWhiteSpace(message))
                return Conflict(message);

            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/preview", Name = "GetViewPreview")]
        public async Task<IActionResult> GetViewPreview(int id, [FromQuery] ViewPagingRequest request)
        {
            if (id < 0)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var entity = await _repository.GetViewAsync(e => e.Id == id && e.Type == 0, false, false);

            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            // The page size is fixed at 20 whatever the client sent.
            request.PageSize = 20;
            var resultTable = await _repository.GetDataPreviewAsync(entity.Id, request);
            // Newtonsoft serializes the preview without indentation and writes dates with the
            // yyyy/MM/dd pattern.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd"
            };

            // Setting the header first makes the string from Content go out as UTF-8 JSON instead
            // of the plain-text default.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(resultTable, settings));
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/columns/{column}/reference")]
        public async Task<IActionResult> CheckViewColumnReference(int id, int column)
        {
            // The view is looked up by id alone, with no Type filter, and the reference check that
            // follows uses only the column id.
            if (!await _repository.CheckConflictAsync<ViewEntity>(e => e.Id == id))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            var referenceMsg = await _repository.CheckDataFieldReferenceAsync(column);
            // An empty or null message means nothing refers to the column, which gives 204;
            // otherwise the message is returned with 409.
            if (string.IsNullOrEmpty(referenceMsg))
                return NoContent();

            return Conflict(referenceMsg);
        }

        /// <summary>
        /// This action has no designer filter, and it returns the view's structure mapped to the
        /// short data-sheet resource shape.
        /// </summary>
        [HttpGet("{id}/structure")]
        public async Task<IActionResult> GetViewStructure(int id)
        {
            if (!await _repository.CheckConflictAsync<ViewEntity>(e => e.Id == id))
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));

            var dataSheet = await _repository.GetViewStructureAsync(id);
            var resource = _mapper.Map<ShortDataSheetResource>(dataSheet);

            return Ok(resource);
        }
    }
}
