/*
 * Serves tree-type data specifications under api/v1/treespecs: paged listing, create, read,
 * update, bulk and single delete, validation without saving, and a preview of query output. Every
 * handler works through the injected IDataSpecRepository and returns localized error strings.
 * Create and Update run in the same order: map the body, check for a name conflict, parse, check
 * the AST command against the caller's profile, stage the entity and a system log entry, then
 * commit with one SaveAsync call. The read paths decompress any stored AST query before they
 * rebuild it or run it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Extensions;
using WebApplication.Filters;
using WebApplication.Models;
using Logging = Renvevio.Logging;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Callers must present a Bearer token. The token filter and the known-exception filter wrap
    /// every action, and handlers cast HttpContext.User to UserPrincipal to read the caller's
    /// profile.
    /// </summary>
    [Route("api/v1/treespecs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecTreeController : Controller
    {
        /// <summary>
        /// This one repository handles queries, staged changes and system logs, and its SaveAsync
        /// call is what commits them.
        /// </summary>
        private readonly IDataSpecRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataSpecTreeController(ILogger<DataSpecTreeController> logger, IDataSpecRepository dataSpecRepository,
            IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _repository = dataSpecRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] DataSpecPagingRequest request)
        {
            // A null or invalid bound request gets a localized 400 before the repository is
            // called.
            if (request == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(Logging.LoggingEvents.ParameterError));

            // Any client-supplied Type is overwritten, so the repository query only covers tree
            // specifications.
            request.Type = (int) DataSpecification.Tree;
            var pagedResult = await _repository.GetTreeEntityPageListAsync(request);
            var resources = _mapper.Map<IList<ShortDataSpecTreeResource>>(pagedResult);

            // Paging metadata goes into a response header, so the body stays a plain list.
            Response.Headers.AddXPagination(pagedResult);
            // When Fields is given, the resources are reshaped through ToDynamic with that field
            // list. Otherwise the full short resources are returned.
            return string.IsNullOrWhiteSpace(request.Fields)
                ? Ok(resources)
                : Ok(resources.ToDynamic(request.Fields));
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create(int id, [FromBody] DataSpecTreeResource resource)
        {
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(Logging.LoggingEvents.ParameterError));

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            var entity = _mapper.Map<DataSpecTreeEntity>(resource);
            // Id is forced to 0, so the new entity never carries a client-chosen key. With Id 0,
            // the conflict predicate below matches any stored entity that has the same name.
            entity.Id = 0;
            entity.Type = (int) DataSpecification.Tree;
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;

            if (await _repository.CheckConflictAsync<DataSpecTreeEntity>(e =>
                e.Id != entity.Id && e.Name == entity.Name))
                return Conflict(_stringLocalizer.GetString(Logging.LoggingEvents.NameConflict, CoreString.DataSpec));

            // A non-empty message from parsing is sent back as the body of a 409, and the AST
            // command check is skipped.
            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrEmpty(message)) return Conflict(message);

            // The caller's profile is passed in with the entity. Any non-empty message stops the
            // create before anything is staged.
            message = await _repository.CheckTreeEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrEmpty(message)) return Conflict(message);

            // The entity is added first and CompressEntityAsync runs on it afterwards. The
            // SaveAsync result further down decides whether the request succeeds.
            await _repository.AddTreeEntityAsync(entity);
            await _repository.CompressEntityAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log);

            // A saved-row count of zero or less is treated as failure and returned as a server
            // error.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(Logging.LoggingEvents.AddServerError, CoreString.DataSpec));

            // Mapping the entity again puts its current Id in the response. CreatedAtRoute points
            // the Location header at GetTreeAsync with that Id.
            resource = _mapper.Map<DataSpecTreeResource>(entity);
            return CreatedAtRoute("GetTreeAsync", new {entity.Id}, resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteEntityList([FromBody] int[] list)
        {
            if (list == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(Logging.LoggingEvents.ParameterError));

            // An empty array returns 204 straight away, so no reference check, delete or log entry
            // happens.
            if (!list.Any()) return NoContent();

            // If any listed spec is still referenced, nothing is deleted. The returned reference
            // supplies the spec name, the referencing name, the table and the field for the 409
            // message.
            var reference = await _repository.CheckDataSpecReferenceAsync(list, DataSpecification.Tree);
            if (reference != null)
                return Conflict(_stringLocalizer.GetString(Logging.LoggingEvents.DataSpecReferenced,
                    reference.SpecName, reference.Name, reference.TableName, reference.FiledName));

            await _repository.DeleteTreeEntityListAsync(list);

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            // With no single ObjectId to record, the log stores the ids joined by commas. For
            // example, [3, 7] is logged as "3,7".
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.DataSpec),
                ObjectName = string.Join(',', list),
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(Logging.LoggingEvents.DeleteServerError, CoreString.DataSpec));

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            // The entity is loaded first so that a missing id gives 404 and the log entry can
            // record its name.
            var entity = await _repository.GetTreeEntityAsync(id, true);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(Logging.LoggingEvents.NotExist, CoreString.DataSpec));

            // The bulk reference check is reused with a one-element list.
            var reference =
                await _repository.CheckDataSpecReferenceAsync(new List<int> {id}, DataSpecification.Tree);
            if (reference != null)
                return Conflict(_stringLocalizer.GetString(Logging.LoggingEvents.DataSpecReferenced,
                    reference.SpecName, reference.Name, reference.TableName, reference.FiledName));

            await _repository.DeleteTreeEntityAsync(entity);

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(Logging.LoggingEvents.DeleteServerError, CoreString.DataSpec));

            return Ok();
        }

        /// <summary>
        /// Create's CreatedAtRoute targets this named route. The translator is resolved from DI for
        /// this action only.
        /// </summary>
        [HttpGet("{id}", Name = "GetTreeAsync")]
        public async Task<IActionResult> GetTreeAsync(int id,
            [FromServices] IExpressionTreeReverseTranslator translator)
        {
            var entity = await _repository.GetTreeEntityAsync(id, false);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(Logging.LoggingEvents.NotExist, CoreString.DataSpec));

            // An entity with a stored AST query is decompressed with argument 30 and then rebuilt
            // through the reverse translator. Otherwise it only gets FormatEntityOutput.
            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, 30);
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }
            else _repository.FormatEntityOutput(entity);

            var resource = _mapper.Map<DataSpecTreeResource>(entity);
            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] DataSpecTreeResource resource)
        {
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(Logging.LoggingEvents.ParameterError));

            // The route id overrides any id in the body, and Type is forced to Tree.
            var entity = _mapper.Map<DataSpecTreeEntity>(resource);
            entity.Id = id;
            entity.Type = (int) DataSpecification.Tree;

            // The predicate leaves out this same row, so keeping the current name is not a
            // conflict. Taking another spec's name is.
            if (await _repository.CheckConflictAsync<DataSpecTreeEntity>(e =>
                e.Id != entity.Id && e.Name == entity.Name))
                return Conflict(_stringLocalizer.GetString(Logging.LoggingEvents.NameConflict, CoreString.DataSpec));

            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message)) return Conflict(message);

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            message = await _repository.CheckTreeEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message)) return Conflict(message);

            await _repository.UpdateTreeEntityAsync(entity);
            await _repository.CompressEntityAsync(entity);

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name,
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(Logging.LoggingEvents.UpdateServerError, CoreString.DataSpec));

            return Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckDataSpecTree(int id, [FromBody] DataSpecTreeResource resource)
        {
            // Only negative ids are rejected, so 0 passes. Nothing is loaded or saved here.
            if (id < 0)
                return BadRequest(_stringLocalizer.GetString(Logging.LoggingEvents.ParameterError));

            // The same parse and AST command checks as in Create and Update run here without
            // persisting anything, so a definition can be validated before it is saved.
            var entity = _mapper.Map<DataSpecTreeEntity>(resource);

            var message = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(message)) return Conflict(message);

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            message = await _repository.CheckTreeEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrWhiteSpace(message)) return Conflict(message);

            return Ok();
        }

        [HttpGet("{id}/output")]
        public async Task<IActionResult> GetTreeView(int id, [FromQuery] DataSpecPagingRequest request)
        {
            var entity = await _repository.GetTreeEntityAsync(id, false);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(Logging.LoggingEvents.NotExist, CoreString.DataSpec));

            Tuple<DataTable, int> tuple = null;

            var principal = (UserPrincipal) HttpContext.User;
            var profile = principal.Profile;

            // Decompression is skipped when no AST query is stored. The argument 1 here differs
            // from the 30 used in GetTreeAsync.
            if (entity.AstQuery != null)
                await _repository.DecompressEntityAsync(entity, 1);

            // Only an SqlStatement query is executed. Any other query kind yields an empty table
            // with a count of 0.
            if (entity.AstPackage().Query is SqlStatement)
                tuple = await _repository.GetTreeEntityAstOutputAsync(entity, request);
            else
                tuple = new Tuple<DataTable, int>(new DataTable(), 0);

            // The DataTable is serialized by hand with Newtonsoft. DateFormatString writes dates
            // as year/month/day with slashes.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd",
            };

            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            // Only the table in the first tuple item is written out. The count in the second item
            // is not part of the response.
            return Content(JsonConvert.SerializeObject(tuple.Item1, settings));
        }
    }
}
