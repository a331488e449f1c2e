/*
 * Serves the HTTP API for "check" data specifications: paged listing, creation, single and bulk
 * deletion, reading one check, updating it and producing its output values. Each write action
 * follows the same sequence. It validates input, rejects duplicate names, parses and vets the AST
 * when SourceType is 1, stages the repository change, compresses the entity, stages a system log
 * entry and then commits everything with one SaveAsync call. Reads load the entity and, when it
 * has an AstQuery, decompress it before mapping or querying. Every action forces or filters on
 * DataSpecification.Check, so other specification kinds are never touched here.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Linq;
using Newtonsoft.Json;
using System;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Interfaces;
using Renvevio.Resources;
using AutoMapper;
using WebApplication.Extensions;
using System.Collections;
using Renvevio;
using WebApplication.Models;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs Bearer authentication and runs through the token and known-exception
    /// filters. The write actions and Index also add DesignerFilterAttribute, while GetCheckAsync
    /// and GetCheckData do not.
    /// </summary>
    [Route("api/v1/checkspecs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")] 
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecCheckController : Controller
    {
        /// <summary>
        /// Injected services; the controller keeps no other state, so each request depends only on
        /// the repository and its unit of work.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IDataSpecRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataSpecCheckController(ILogger<DataSpecCheckController> logger,              
                                    IDataSpecRepository dataSpecRepository,
                                    IStringLocalizer stringLocalizer,
                                    IMapper mapper)
        {
            _logger = logger;
            _repository = dataSpecRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery]DataSpecPagingRequest request)
        {
            if (request == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // Overwrites any client-supplied Type so the paged query only returns check
            // specifications.
            request.Type = (int)DataSpecification.Check;
            var dataSpecCheckes = await _repository.GetDataSpecCheckList(request);

            var displayDataSpecChecks = _mapper.Map<IList<ShortDataSpecCheckResource>>(dataSpecCheckes);

            // Pagination metadata comes from the paged result, not from the mapped list, and is
            // written as a response header before the body.
            Response.Headers.AddXPagination(dataSpecCheckes);

            // A blank Fields returns full resources; otherwise each item is shaped to only the
            // requested fields, for example "id,name".
            return string.IsNullOrWhiteSpace(request.Fields) ?
                                    Ok(displayDataSpecChecks) :
                                    Ok(displayDataSpecChecks.ToDynamic(request.Fields));
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody]DataSpecCheckAddResource resource)
        {
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var user = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<DataSpecCheckEntity>(resource);
            entity.Type = (int)DataSpecification.Check;
            // The cast to UserPrincipal throws if the authenticated principal is of another type;
            // the creator comes from its profile Id.
            entity.CreateUser = ((UserPrincipal)HttpContext.User).Profile.Id;
            entity.CreateDate = DateTime.Now;

            // check conflict
            Expression<Func<DataSpecCheckEntity, bool>> expresssion = e => e.Id != entity.Id && e.Name == entity.Name;
            // The predicate excludes the entity's own Id, so only a different record with the same
            // Name counts as a conflict and yields 409.
            if (await _repository.CheckConflictAsync(expresssion))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Check));

            // SourceType 1 marks an AST-based check; only those are parsed and validated before
            // saving.
            bool useAst = entity.SourceType == 1;
            if (useAst)
            {
                // Parse ast
                var errorStr = await _repository.ParseEntityAsync(entity);
                // Both AST steps return null on success and an error message otherwise, which is
                // sent back as a 409 body.
                if (errorStr != null)
                    return Conflict(errorStr);

                // check AstCommand legality
                errorStr = await _repository.CheckCheckEntityAstCommandAsync(entity);
                if (errorStr != null)
                    return Conflict(errorStr);
            }

            // add to reqository
            await _repository.AddCheckEntityAsync(entity);
            // Compression runs after the entity is staged, so the stored form is the compressed
            // one; nothing is persisted until SaveAsync.
            await _repository.CompressEntityAsync(entity);
            // append system log
            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Check),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            // The log entry is staged in the same unit of work as the entity, so both commit or
            // neither does.
            await _repository.AddSystemLog(log);

            // A result of zero or less means nothing was written, which is reported as a server
            // error instead of a 201.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Check));
            }

            var returnDataSpecCheck = _mapper.Map<DataSpecCheckResource>(entity);
            // Returns 201 with a Location built from the GetCheckAsync route name. entity.Id is
            // read after SaveAsync has run.
            return CreatedAtRoute(nameof(GetCheckAsync), new {id = entity.Id}, returnDataSpecCheck);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteEntityList([FromBody] int[] list)
        {
            // A null body is a 400, but an empty array is a 204 with no repository work and no log
            // entry.
            if (list == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            if (!list.Any())
                return NoContent();

            // A non-null reference means at least one id is still used by some table field. The
            // whole batch is then refused with a 409 naming that use, and nothing is deleted.
            var reference = await _repository.CheckDataSpecReferenceAsync(list, DataSpecification.Check);
            if (reference != null)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, reference.SpecName, reference.Name, reference.TableName, reference.FiledName));

            await _repository.DeleteCheckListAsync(list);

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // append system log
            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Check),
                ObjectName = String.Join(',', list)
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Check));
            }

            return this.Ok();
        }

        [HttpGet("{id}", Name=nameof(GetCheckAsync))]
        public async Task<IActionResult> GetCheckAsync(int id, string fields, [FromServices]IExpressionTreeReverseTranslator translator)
        {
            // Only negative ids are rejected here; an id that matches no record falls through to
            // the 404 below.
            if (id < 0)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            // Nodes are loaded when no fields are given or the field list mentions "checknode".
            // With fields "name" they are skipped, while an empty string also skips them but still
            // returns the full resource at the end.
            var displayNodes = fields == null || fields.Contains("checknode");

            var entity = await _repository.GetCheckEntityAsync(id, displayNodes, true);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Check));
            // AST-based checks are stored compressed, so they are decompressed and then translated
            // back into their editable form. Other checks only get output formatting.
            if (entity.AstQuery != null)
            {
                // decompress
                await _repository.DecompressEntityAsync(entity, 30);
                // reverse update
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);
            }

            var resource = _mapper.Map<DataSpecCheckResource>(entity);

            return string.IsNullOrWhiteSpace(fields) ? 
                    Ok(resource) : 
                    Ok(resource.ToDynamic(fields));
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            // The entity is loaded with its nodes before deletion so the repository can remove it
            // as a whole.
            var dataSpec = await _repository.GetCheckEntityAsync(id, true, false);
            if (dataSpec == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Check));

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // Uses the same reference check as the bulk delete, with a one-element list.
            var reference = await _repository.CheckDataSpecReferenceAsync(new List<int>() { id }, DataSpecification.Check);
            if (reference != null)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, reference.SpecName, reference.Name, reference.TableName, reference.FiledName));

            await _repository.DeleteCheckEntityAsync(dataSpec);

            // append system log
            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Check),
                ObjectId = dataSpec.Id,
                ObjectName = dataSpec.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Check));
            }

            return this.Ok();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCheck(int id, [FromBody]DataSpecCheckResource resource)
        {
            if (resource == null || !ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var user = ((UserPrincipal)HttpContext.User).Profile;

            var entity = _mapper.Map<DataSpecCheckEntity>(resource);
            // The route id wins over any Id in the body, so the conflict check and update target
            // the URL's record.
            entity.Id = id;
            entity.Type = (int)DataSpecification.Check;

            // check conflict
            Expression<Func<DataSpecCheckEntity, bool>> expresssion = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(expresssion))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Check));

            bool useAst = entity.SourceType == 1;
            // For a non-AST check, the table, value field and sort field references are cleared so
            // values left from an earlier AST source are not stored.
            if (!useAst)
            {
                entity.TableId = 0;
                entity.TableName = string.Empty;
                entity.ValueFieldId = 0;
                entity.ValueFieldName = string.Empty;
                entity.SortFieldId = 0;
                entity.SortFieldName = string.Empty;
            }
            if (useAst)
            {
                // Parse ast
                var errorStr = await _repository.ParseEntityAsync(entity);
                if (errorStr != null)
                    return Conflict(errorStr);

                // check AstCommand legality
                errorStr = await _repository.CheckCheckEntityAstCommandAsync(entity);
                if (errorStr != null)
                    return Conflict(errorStr);
            }

            // update in reqository
            await _repository.UpdateCheck(entity);
            // As in Create, compression follows the staged update, and the log entry is committed
            // with it.
            await _repository.CompressEntityAsync(entity);
            // append system log
            LogEntity log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Check),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Check));
            }


            return Ok();
        }

        [HttpGet("{id}/output")]
        public async Task<IActionResult> GetCheckData(int id, [FromQuery]DataSpecPagingRequest request)
        {
            // Loads the entity without nodes and decompresses an AST query, when present, so the
            // package can be read below.
            var entity = await _repository.GetCheckEntityAsync(id, false, false);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Check));

            if (entity.AstQuery != null)
            {
                await _repository.DecompressEntityAsync(entity, 1);
            }

            // Negative FieldId values are clamped to 0 before the request reaches the AST query.
            request.FieldId = Math.Max(0, request.FieldId);

            IEnumerable<object> outputRows = null;
            var user = ((UserPrincipal)HttpContext.User).Profile;
            // Fixed sources read their values from stored nodes. Any other source runs the AST
            // query, or yields an empty array "[]" when the package has no query.
            if (entity.SourceType == (int)DataSourceType.Fixed)
            {
                // Node
                outputRows = await _repository.GetDataSpecCheckNodeData(entity);
            }
            else
            {
                // Ast
                if (entity.AstPackage().Query != null)
                {
                    // Item2 carries an error message that becomes a 409; otherwise Item1 is a
                    // table whose first column of each row becomes one output value.
                    var ret = await _repository.GetCheckEntityAstOutputAsync(entity, request);
                    if (ret.Item2 != null)
                        return Conflict(ret.Item2);
                    outputRows = ret.Item1.Rows.Cast<DataRow>().Select(item => item[0]);
                }
                else
                {
                    outputRows = Enumerable.Empty<object>();
                }
            }

            // When DateFormatString is set, Json.NET uses it in place of the ISO setting, so dates
            // come out as year/month/day with slashes and no time part.
            var serializeSetting = new JsonSerializerSettings()
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd"
            };
            // The body is a string serialized by hand rather than by the MVC formatter, so the
            // JSON content type is set explicitly here.
            this.Response.Headers["Content-Type"] = "application/json; charset=utf-8";

            return Content(JsonConvert.SerializeObject(outputRows, serializeSetting));
        }
    }
}
