/*
 * Exposes a REST API for combine views, which are view definitions named by NativeName and checked
 * against data sheet names. Create and update follow the same path. The body is mapped to a
 * ViewCombineEntity, checked for name clashes, then passed through ParseEntityAsync and
 * CheckViewCombineEntityAstCommandAsync. The change is then staged and compressed, a system log is
 * added, and SaveAsync commits it. Only after a successful save does the controller create or drop
 * the view table through the repository. Reads decompress and reverse-translate the stored entity
 * before mapping it to a resource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Renvevio;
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
    /// These class-level attributes apply to every action: bearer authentication, the token filter
    /// and the known-exception filter. Most actions add DesignerFilterAttribute; preview and
    /// structure do not.
    /// </summary>
    [Route("api/v1/viewcombines")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ViewCombineController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Shared by all actions. Changes staged through it (add, update, delete, log) reach
        /// storage only when SaveAsync is called.
        /// </summary>
        private readonly IViewRepository _repository;

        public ViewCombineController(ILogger<ViewCombineController> logger, IViewRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _mapper = mapper;
            _stringLocalizer = stringLocalizer;
            _repository = repository;
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery]ViewPagingRequest request)
        {
            // A null request or any model-binding error gives 400 with the localized
            // parameter-error text before the repository is touched.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The page is mapped to a flat list of ShortViewResource for the body. AddXPagination
            // receives the page object itself to write its header.
            var page = await _repository.GetCombineViewListAsync(request);
            var model = _mapper.Map<IList<ShortViewResource>>(page);
            Response.Headers.AddXPagination(page);

            return Ok(model);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}", Name = "GetViewCombine")]
        public async Task<IActionResult> GetViewCombine(int id, [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // The view is looked up by route id and then decompressed and reverse-updated with the
            // injected translator before mapping. The resource is therefore built from the
            // processed entity, not the stored form.
            var entity = await _repository.GetCombineViewAsync(e => e.Id == id).ConfigureAwait(false);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }
            await _repository.DecompressEntityAsync(entity).ConfigureAwait(false);
            await _repository.ReverseUpdateEntityAsync(entity, translator).ConfigureAwait(false);
            var model = _mapper.Map<ViewCombineResource>(entity);
            return Ok(model);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateViewCombine")]
        public async Task<IActionResult> CreateViewCombine([FromBody]ViewCombineResource view)
        {
            // The hard cast throws InvalidCastException if the authenticated user is not a
            // UserPrincipal. The profile supplies the creator id and the AST-check context.
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<ViewCombineEntity>(view);

            // Any Id in the body is discarded. Because Id is 0, the following `e.Id != entity.Id`
            // clauses exclude no stored row, so the name is compared with every existing view and
            // sheet.
            entity.Id = 0;
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;

            // A view name must be unique among views and must not equal any data sheet's Name. For
            // example, NativeName "orders" gives 409 if either a view or a sheet named "orders"
            // exists. The view clash is checked first.
            if (await _repository.CheckConflictAsync<ViewCombineEntity>(e => e.Id != entity.Id && e.NativeName == entity.NativeName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.View));
            }

            if (await _repository.CheckConflictAsync<DataSheetEntity>(e => e.Id != entity.Id && e.Name == entity.NativeName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Sheet));
            }

            // Both checks return a message string. Any non-blank message ends the request with 409
            // and that message as the body. The AST check runs only after parsing has succeeded.
            var conflict = await _repository.ParseEntityAsync(entity).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            conflict = await _repository.CheckViewCombineEntityAstCommandAsync(entity, profile).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            // Compression runs on the entity after it has been handed to AddCombineViewAsync and
            // before the save.
            await _repository.AddCombineViewAsync(entity).ConfigureAwait(false);

            await _repository.CompressEntityAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };
            await _repository.AddSystemLog(log);

            // A save that reports zero or fewer affected rows is treated as failure. Nothing below
            // runs then, so no view table is created.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.View));
            }

            // The view table is built only after the definition is committed, using the same
            // profile as the AST check.
            await _repository.CreateViewTableAsync(entity, profile).ConfigureAwait(false);
            _logger.LogInformation("Combine view {id} {name} create by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);

            var resource = _mapper.Map<ShortViewResource>(entity);
            // The Location points at the GetViewCombine route with the saved id. The body is the
            // short form, not the full resource.
            return CreatedAtRoute("GetViewCombine", new { id = entity.Id }, resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateViewCombine")]
        public async Task<IActionResult> UpdateViewCombine(int id, [FromBody]ViewCombineResource resource, [FromServices]ICredentialRepository credentialRepository)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;

            // The edit lock is checked against the route id, which also overrides any Id in the
            // body. A non-null result is the lock holder's message and ends the request with 409.
            var conflict = await credentialRepository.Validate(profile.Id, id, CredentialType.DataView);
            if (conflict != null)
            {
                return Conflict(conflict);
            }

            var entity = _mapper.Map<ViewCombineEntity>(resource);
            entity.Id = id;

            // CheckConflictAsync serves here as an existence test. If no view has the route id,
            // the result is 404, and this is decided after the lock check.
            if (await _repository.CheckConflictAsync<ViewCombineEntity>(e => e.Id == entity.Id) == false)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }

            // Excluding the view's own id lets an update keep its current name while still
            // rejecting another view's name.
            if (await _repository.CheckConflictAsync<ViewCombineEntity>(e => e.Id != entity.Id && e.NativeName == entity.NativeName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.View));
            }

            if (await _repository.CheckConflictAsync<DataSheetEntity>(e => e.Id != entity.Id && e.Name == entity.NativeName))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Sheet));
            }

            conflict = await _repository.ParseEntityAsync(entity).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            conflict = await _repository.CheckViewCombineEntityAstCommandAsync(entity, profile).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            // The stored version is read before UpdateCombineViewAsync.
            // UpdateTableFieldReferenceAsync therefore gets the previous and new definitions to
            // compare.
            var oldEntity = await _repository.GetCombineViewAsync(e => e.Id == id);
            await _repository.UpdateCombineViewAsync(entity, profile).ConfigureAwait(false);

            await _repository.CompressEntityAsync(entity);

            await _repository.UpdateTableFieldReferenceAsync(oldEntity, entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.View));
            }

            // As in create, the view table is rebuilt only after a successful save. Success
            // returns 204 with no body.
            await _repository.CreateViewTableAsync(entity, profile).ConfigureAwait(false);
            _logger.LogInformation("Combine view {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteViewCombine")]
        public async Task<IActionResult> DeleteViewCombine(int id, [FromServices]ICredentialRepository credentialRepository, [FromServices]IDataSheetRepository dataSheetRepository)
        {
            // Any unexpired DataView credential on this id blocks deletion, whoever holds it,
            // including the requester. The 409 message names the holder returned by
            // GetCredentialUser.
            var lockEntity = await credentialRepository.Get(e => e.Target == id && e.Type == (int)CredentialType.DataView && e.ExpiredDate > DateTime.UtcNow);
            if (lockEntity != null)
            {
                var user = await credentialRepository.GetCredentialUser(lockEntity);
                return Conflict(_stringLocalizer.GetString(LoggingEvents.LockConflict, user));
            }

            var entity = await _repository.GetCombineViewAsync(e => e.Id == id, true, true).ConfigureAwait(false);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }

            // The view is wrapped as a DataSheetEntity with its Id and NativeName so the
            // sheet-reference check can test it. A non-blank result means it is still referenced
            // and gives 409.
            var deleted = new DataSheetEntity
            {
                Id = entity.Id,
                Name = entity.NativeName
            };
            var conflict = await dataSheetRepository.CheckSheetReference(deleted).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            // The profile is read here only for the log line after the delete.
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            await _repository.DeleteCombineViewAsync(entity).ConfigureAwait(false);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.View),
                ObjectId = entity.Id,
                ObjectName = entity.NativeName
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.View));
            }

            // The table is dropped by entity.Name, not NativeName, and only once the delete is
            // saved. If the save fails, the table is left in place.
            await _repository.DeleteViewTableAsync(entity.Name);
            _logger.LogInformation("Combine view {id} {name} delete by {uid} {username} in {solution}", entity.Id, entity.NativeName, profile.Id, profile.Name, profile.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check", Name = "CheckViewCombineSqlCommand")]
        public async Task<IActionResult> CheckViewCombineSqlCommand(int id, [FromBody]ViewCombineResource resource)
        {
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<ViewCombineEntity>(resource);

            var conflict = await _repository.ParseEntityAsync(entity).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            conflict = await _repository.CheckViewCombineEntityAstCommandAsync(entity, profile).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(conflict))
            {
                return Conflict(conflict);
            }

            return NoContent();
        }

        [HttpGet("{id}/preview", Name = "GetViewCombinePreview")]
        public async Task<IActionResult> GetViewCombinePreview(int id, [FromQuery]ViewPagingRequest request)
        {
            // Only negative ids are rejected here; 0 goes on to the lookup and gives 404 if no
            // view has that id.
            if (id < 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = await _repository.GetCombineViewAsync(e => e.Id == id, false, false).ConfigureAwait(false);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }

            // The page size is forced to 20 whatever the client sent; other paging fields are
            // kept.
            request.PageSize = 20;
            var table = await _repository.GetDataPreviewAsync(entity.Id, request).ConfigureAwait(false);
            // DateFormatString takes precedence over the ISO setting, so dates are written as
            // four-digit year, month and day separated by slashes, with the time part dropped.
            var dateConverter = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.None, DateFormatHandling = DateFormatHandling.IsoDateFormat, DateFormatString = "yyyy/MM/dd" };
            // The table is serialized by hand with these settings instead of the default
            // formatter, and the JSON content type is set explicitly on the response.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(table, dateConverter));
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/columns/{column}/reference")]
        public async Task<IActionResult> CheckViewColumnReference(int id, int column)
        {
            if (!await _repository.CheckConflictAsync<ViewCombineEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }

            // The reference check uses the column id alone, scoped to no view. A null or empty
            // result gives 204. Unlike other checks in this controller, a whitespace-only message
            // still gives 409.
            var conflict = await _repository.CheckDataFieldReferenceAsync(column);
            if (string.IsNullOrEmpty(conflict))
            {
                return NoContent();
            }

            return Conflict(conflict);
        }

        [HttpGet("{id}/structure")]
        public async Task<IActionResult> GetViewCombineStructure(int id)
        {
            if (!await _repository.CheckConflictAsync<ViewCombineEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.View));
            }

            // The structure is mapped to ShortDataSheetResource, so clients get a view's structure
            // in the same shape as a data sheet's.
            var table = await _repository.GetViewStructureAsync(id);
            var model = _mapper.Map<ShortDataSheetResource>(table);
            return Ok(model);
        }
    }
}
