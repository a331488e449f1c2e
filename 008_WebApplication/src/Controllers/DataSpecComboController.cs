/*
 * Serves HTTP endpoints for drop-down (combo) data specifications: a paged list, create, bulk and
 * single delete, read, update, and two endpoints that run a combo's source and return its values.
 * Every handler works through the injected repository. The write handlers share one sequence: map
 * the body, check for a name conflict, parse and check the AST when SourceType is 1, add or
 * update, compress, add a system log entry, then call SaveAsync once. A SaveAsync result of zero
 * or less becomes a server error. Reads that find a stored AstQuery decompress it first, and the
 * value endpoints return either fixed values or the first column of the query's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WebApplication.Extensions;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers {
    /// <summary>
    /// Every action requires Bearer authentication and passes through the token and known-exception
    /// filters. The list and write actions also carry the designer filter, while GetComboAsync and
    /// the two value endpoints do not.
    /// </summary>
    [Route("api/v1/combospecs")]
    [ApiController]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecComboController : Controller {
        private readonly ILogger _logger;
        private readonly IDataSpecRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataSpecComboController (ILogger<DataSpecComboController> logger,
            IDataSpecRepository dataSpecRepository,
            IStringLocalizer stringLocalizer,
            IMapper mapper) {
            _logger = logger;
            _repository = dataSpecRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        #region combo spec

        /// <summary>
        /// GET: api/combospecs
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index ([FromQuery] DataSpecPagingRequest request) {
            if (request == null || !ModelState.IsValid) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // Forces the type to DropDown after validation, so the list only ever holds combo
            // specs whatever Type the client sent.
            request.Type = (int) DataSpecification.DropDown;

            var pageList = await _repository.GetDataSpecComboList(request);

            var resources = _mapper.Map<IList<ShortDataSpecComboResource>> (pageList);
            // The pagination header is built from the repository's page list, not from the mapped
            // resources.
            Response.Headers.AddXPagination (pageList);
            if (string.IsNullOrWhiteSpace (request.Fields)) return Ok (resources);
            // With a non-blank Fields value, each resource is cut down to the named fields, for
            // example Fields "id,name" returns only those two.
            return Ok (resources.ToDynamic (request.Fields));
        }

        /// <summary>
        /// POST: api/combospecs
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create ([FromBody] DataSpecComboAddResource resource) {
            if (resource == null || !ModelState.IsValid) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // Relies on the authenticated user being a UserPrincipal; the cast throws otherwise.
            var principal = ((UserPrincipal) HttpContext.User).Profile;
            var entity = _mapper.Map<DataSpecComboEntity> (resource);
            // Type and the creator fields are set on the server after mapping, so values for them
            // in the body are overwritten.
            entity.Type = (int) DataSpecification.DropDown;
            entity.CreateUser = principal.Id;
            entity.CreateDate = DateTime.Now;

            // conflict
            if (await _repository.CheckConflictAsync<DataSpecComboEntity> (e => e.Id != entity.Id && e.Name == entity.Name)) {
                return Conflict (_stringLocalizer.GetString (LoggingEvents.NameConflict, CoreString.Combo));
            }

            // validate
            var useAst = entity.SourceType == 1;
            // Only AST-sourced combos (SourceType 1) are parsed and then command-checked, in that
            // order. A non-null string result from either call is an error message returned as
            // 409; a null result lets the create continue.
            if (useAst && await _repository.ParseEntityAsync (entity) is string error) {
                return Conflict (error);
            }
            if (useAst && await _repository.CheckComboEntityAstCommandAsync (entity) is string error2) {
                return Conflict (error2);
            }

            // add
            await _repository.AddComboEntityAsync (entity);
            // Compression comes after the add and, like the log entry, before the single SaveAsync
            // that decides success.
            await _repository.CompressEntityAsync (entity);

            // log
            var log = new LogEntity {
                Operation = _stringLocalizer.GetString (CoreString.OpObjectCreate, CoreString.Combo),
                    ObjectId = entity.Id,
                    ObjectName = entity.Name,
            };
            await _repository.AddSystemLog (log);

            // save
            if (await _repository.SaveAsync () <= 0) {
                // A save that reports zero or fewer affected rows is answered with a server error
                // instead of 201.
                return this.ServerError (_stringLocalizer.GetString (LoggingEvents.AddServerError, CoreString.Combo));
            }
            var targetResource = _mapper.Map<DataSpecComboResource> (entity);
            // The Location header is built from the route named GetComboAsync, so renaming that
            // route breaks this response.
            return CreatedAtRoute ("GetComboAsync",
                new { id = entity.Id },
                targetResource);
        }

        /// <summary>
        /// DELETE: api/combospecs
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteEntityList ([FromBody] int[] list) {
            if (list == null || !ModelState.IsValid) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // An empty id list returns 204 before the repository is touched, so no log entry is
            // written.
            if (!list.Any ())
                return NoContent ();

            var specRef = await _repository.CheckDataSpecReferenceAsync (list, DataSpecification.DropDown);
            // If any of the ids is still referenced, the whole request fails with 409 naming the
            // referencing spec, table and field, and nothing is deleted.
            if (specRef != null)
                return Conflict (_stringLocalizer.GetString (LoggingEvents.DataSpecReferenced, specRef.SpecName, specRef.Name, specRef.TableName, specRef.FiledName));

            // remove
            await _repository.DeleteComboListAsync (list);

            // log
            var principal = ((UserPrincipal) HttpContext.User).Profile;
            var log = new LogEntity {
                Operation = _stringLocalizer.GetString (CoreString.OpObjectDelete, CoreString.Combo),
                    ObjectName = string.Join (',', list),
            };
            await _repository.AddSystemLog (log);

            if (await _repository.SaveAsync () <= 0) {
                return this.ServerError (_stringLocalizer.GetString (LoggingEvents.DeleteServerError, CoreString.Combo));
            }
            return Ok ();
        }

        /// <summary>
        /// GET: api/combospecs/{id}
        /// </summary>
        [HttpGet ("{id}", Name = "GetComboAsync")]
        public async Task<IActionResult> GetComboAsync (int id, string fields,
            [FromServices] IExpressionTreeReverseTranslator translator) {
            // Only negative ids are rejected here; 0 passes on to the lookup.
            if (id < 0) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // Combo nodes are loaded when fields is absent or contains the substring "combonode".
            // For example "name,combonode" gives true and "name" gives false.
            var detail = fields == null ? true : fields.Contains ("combonode");
            var entity = await _repository.GetComboEntityAsync (id, detail, true);
            if (entity == null) {
                return NotFound (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.Combo));
            }
            // A stored AstQuery is decompressed and reverse-translated with the injected
            // translator before mapping; entities without one are only formatted.
            if (entity.AstQuery != null) {
                // decompress
                await _repository.DecompressEntityAsync (entity, 30);
                // reverse update
                await _repository.ReverseUpdateEntityAsync (entity, translator);
            } else {
                // just format
                _repository.FormatEntityOutput (entity);
            }
            var resource = _mapper.Map<DataSpecComboResource> (entity);
            if (string.IsNullOrWhiteSpace (fields)) return Ok (resource);
            // Blank fields returns the whole resource, and any other value projects it to the
            // listed fields.
            return Ok (resource.ToDynamic (fields));
        }

        /// <summary>
        /// DELETE: api/combospecs/{id}
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete ("{id}")]
        public async Task<IActionResult> Delete (int id) {
            // The entity is loaded with detail before deleting, so a missing id returns 404 rather
            // than a failed save.
            var entity = await _repository.GetComboEntityAsync (id, true, false);
            if (entity == null) {
                return NotFound (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.Combo));
            }
            var principal = ((UserPrincipal) HttpContext.User).Profile;

            // Runs the same reference check as the bulk delete, for a one-element list.
            var specRef = await _repository.CheckDataSpecReferenceAsync (new List<int> { id }, DataSpecification.DropDown);
            if (specRef != null)
                return Conflict (_stringLocalizer.GetString (LoggingEvents.DataSpecReferenced, specRef.SpecName, specRef.Name, specRef.TableName, specRef.FiledName));

            // remove
            await _repository.DeleteComboEntityAsync (entity);

            // log
            var log = new LogEntity {
                Operation = _stringLocalizer.GetString (CoreString.OpObjectDelete, CoreString.Combo),
                    ObjectId = entity.Id,
                    ObjectName = entity.Name,
            };
            await _repository.AddSystemLog (log);

            if (await _repository.SaveAsync () <= 0) {
                return this.ServerError (_stringLocalizer.GetString (LoggingEvents.DeleteServerError, CoreString.Combo));
            }
            return Ok ();
        }

        /// <summary>
        /// PUT: api/combospecs/{id}
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut ("{id}")]
        public async Task<IActionResult> UpdateCombo (int id, [FromBody] DataSpecComboResource resource) {
            if (resource == null || !ModelState.IsValid) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            var principal = ((UserPrincipal) HttpContext.User).Profile;

            // mapping
            var entity = _mapper.Map<DataSpecComboEntity> (resource);
            // The route id overrides any id in the body, which also makes the name-conflict check
            // below ignore this record's own name.
            entity.Id = id;
            entity.Type = (int) DataSpecification.DropDown;

            // conflict
            if (await _repository.CheckConflictAsync<DataSpecComboEntity> (e => e.Id != entity.Id && e.Name == entity.Name)) {
                return Conflict (_stringLocalizer.GetString (LoggingEvents.NameConflict, CoreString.Combo));
            }

            // validate
            var useAst = entity.SourceType == 1;
            // Runs the same parse-then-command checks as Create, for AST-sourced combos only.
            if (useAst && await _repository.ParseEntityAsync (entity) is string error) {
                return Conflict (error);
            }
            if (useAst && await _repository.CheckComboEntityAstCommandAsync (entity) is string error2) {
                return Conflict (error2);
            }

            // save
            await _repository.UpdateCombo (entity);
            // Unlike Create, the creator fields are not set here, so they keep whatever the
            // mapping produced.
            await _repository.CompressEntityAsync (entity);

            // log
            var log = new LogEntity {
                Operation = _stringLocalizer.GetString (CoreString.OpObjectUpdate, CoreString.Combo),
                    ObjectId = entity.Id,
                    ObjectName = entity.Name,
            };
            await _repository.AddSystemLog (log);

            if (await _repository.SaveAsync () <= 0) {
                return this.ServerError (_stringLocalizer.GetString (LoggingEvents.UpdateServerError, CoreString.Combo));
            }

            return Ok ();
        }
        #endregion

        #region combo spec output

        /// <summary>
        /// GET: api/combospecs/{id}/view
        /// </summary>
        [HttpGet ("{id}/view")]
        public async Task<IActionResult> GetComboNode (int id, [FromQuery] int num = 10) {
            if (id < 0) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // Clamps num into the range 1 to 100; for example 0 becomes 1, 250 becomes 100 and 10
            // stays 10.
            num = Math.Max (1, Math.Min (num, 100));
            var entity = await _repository.GetComboEntityAsync (id, false, false);
            if (entity == null) {
                return NotFound (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.Combo));
            }
            var principal = ((UserPrincipal) HttpContext.User).Profile;
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync (entity, 1);
            }
            // Builds its own request with FieldId 0 and no filters, so the preview ignores any
            // client filtering.
            var request = new DataSpecPagingRequest {
                Id = entity.Id,
                FieldId = 0,
                Filter = null,
                ClassFilters = null
            };
            IEnumerable<object> res = null;
            // Fixed-value combos return their stored values directly and skip the query path.
            if (entity.SourceType == (int) DataSourceType.Fixed) {
                // custom value
                res = await _repository.GetComboEntityOutputAsync (entity);
                return Ok (res);
            }
            // A combo with no query in its AST package yields an empty list instead of an error.
            if (entity.AstPackage ().Query != null) {
                var (dataTable, error) = await _repository.GetComboEntityAstOutputAsync (entity, request);
                if (error != null) {
                    return Conflict (error);
                }
                // Only the first column of each row is returned. Distinct compares the boxed
                // values, so duplicate strings or numbers collapse to one.
                res = from DataRow item in dataTable.Rows select item[0];
                if (entity.Distinct) res = res.Distinct ();
            } else {
                res = Enumerable.Empty<object> ();
            }
            return Ok (res);
        }

        /// <summary>
        /// GET: api/combospecs/{id}/output
        /// </summary>
        [HttpGet ("{id}/output")]
        public async Task<IActionResult> GetComboData (int id, [FromQuery] DataSpecPagingRequest request) {
            // Unlike GetComboNode, negative ids are not rejected here; they simply fail to match
            // and return 404.
            var entity = await _repository.GetComboEntityAsync (id, false, false);
            if (entity == null) {
                return NotFound (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.Combo));
            }
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync (entity, 1);
            }
            // Negative field ids are raised to 0, for example -5 becomes 0. The rest of the
            // client's request, including its filters, is passed to the query.
            request.FieldId = Math.Max (0, request.FieldId);
            IEnumerable<object> res = null;
            var principal = ((UserPrincipal) HttpContext.User).Profile;
            if (entity.SourceType == (int) DataSourceType.Fixed) {
                // custom value
                res = await _repository.GetComboEntityOutputAsync (entity);
                return Ok (res);
            }
            if (entity.AstPackage ().Query != null) {
                var (dataTable, error) = await _repository.GetComboEntityAstOutputAsync (entity, request);
                if (error != null) {
                    return Conflict (error);
                }
                res = from DataRow item in dataTable.Rows select item[0];
                if (entity.Distinct) res = res.Distinct ();
            } else {
                res = Enumerable.Empty<object> ();
            }
            return Ok (res);
        }

        #endregion
    }
}
