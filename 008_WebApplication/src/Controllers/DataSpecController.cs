/*
 * Serves read-only endpoints over data specifications of any type. They cover a paged summary list
 * limited to the known type range, the field output of table-list specs (marked obsolete), field
 * and source lookups, and a paged list of references to a spec. Each handler calls the injected
 * repository, and the list endpoints add pagination headers from the returned page list.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers {
    /// <summary>
    /// All actions need Bearer authentication and go through the token and known-exception filters;
    /// only GetReference also carries the designer filter.
    /// </summary>
    [Route("api/v1/dataspecs")]
    [ApiController]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(WebApplication.Filters.TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(WebApplication.Filters.KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecController : Controller {
        private readonly ILogger _logger;
        private readonly IDataSpecRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public DataSpecController (ILogger<DataSpecController> logger,
            IDataSpecRepository dataSpecRepository,
            IStringLocalizer stringLocalizer,
            IMapper mapper) {
            _logger = logger;
            _repository = dataSpecRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        #region dataspec

        /// <summary>
        /// GET: api/dataspecs
        /// </summary>
        [HttpGet (Name = "GetDataSpec")]
        public async Task<IActionResult> GetDataSpec ([FromQuery] DataSpecPagingRequest request) {
            // Types outside the inclusive range SystemVariable to PrepayHandling are answered with
            // 409 and a not-exist message, not with 400.
            if (request.Type < (int) DataSpecification.SystemVariable || request.Type > (int) DataSpecification.PrepayHandling) {
                return Conflict (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.DataSpec));
            }
            var pageList = await _repository.GetDataSpecList (request);

            var resources = _mapper.Map<IList<DataSpecSummaryResource>> (pageList);
            Response.Headers.AddXPagination (pageList);
            // Summaries are mapped to DataSpecSummaryResource, and no field projection is offered
            // here.
            return Ok (resources);
        }
        #endregion

        #region specfield and specsource

        /// <summary>
        /// GET: api/dataspecs/{id}/fills
        /// </summary>
        [Obsolete]
        [HttpGet ("{id}/fills")]
        public async Task<IActionResult> GetListOutput (int id) {
            if (id < 0) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // CheckConflictAsync is used as an existence test here: it must find a TableList spec
            // with this id, or the request gets 404.
            if (!await _repository.CheckConflictAsync<DataSpecSummaryEntity> (e => e.Id == id && e.Type == (int) DataSpecification.TableList)) {
                return NotFound (_stringLocalizer.GetString (LoggingEvents.NotExist, CoreString.DataSpec));
            }
            var entities = await _repository.GetFieldSpecOutput (id);
            var resources = _mapper.Map<IList<DataSpecListFieldResource>> (entities);
            return Ok (resources);
        }

        /// <summary>
        /// GET: api/dataspecs/{id}/fields
        /// </summary>
        [HttpGet ("{id}/fields")]
        public async Task<IActionResult> GetSpecificationField (int id, int specId, int specType) {
            Expression<Func<DataSpecSummaryEntity, bool>> predicate = null;
            // An id of 0 or less leaves the predicate null, and specId and specType from the query
            // string are still passed through.
            if (id > 0) predicate = e => e.Id == id;

            var fieldSources = await _repository.GetDataSpecFieldAsync (predicate, specId, specType);
            return Ok (fieldSources);
        }

        /// <summary>
        /// GET: api/dataspecs/{id}/sources
        /// </summary>
        [HttpGet ("{id}/sources")]
        public async Task<IActionResult> GetSpecificationSource (int id, int specId, int specType) {
            Expression<Func<DataSpecSummaryEntity, bool>> predicate = null;
            // Uses the same id rule as GetSpecificationField, but asks the repository for sources
            // instead of fields.
            if (id > 0) predicate = e => e.Id == id;

            var fieldSources = await _repository.GetDataSpecSourceAsync (predicate, specId, specType);
            return Ok (fieldSources);
        }

        #endregion

        #region dataspec references

        /// <summary>
        /// GET: api/dataspecs/{id}/reference
        /// </summary>
        [TypeFilter(typeof(WebApplication.Filters.DesignerFilterAttribute), IsReusable = true)]
        [HttpGet ("{id}/reference", Name = "GetReference")]
        public async Task<IActionResult> GetReference (int id, [FromQuery] DataSpecPagingRequest request) {
            if (request == null || !ModelState.IsValid) {
                return BadRequest (_stringLocalizer.GetString (LoggingEvents.ParameterError));
            }
            // The route id replaces any Id given in the query string before the reference lookup.
            request.Id = id;
            var pageList = await _repository.GetDataSpecReferenceListAsync (request);
            Response.Headers.AddXPagination (pageList);
            // Returns the repository's page list as it is, without mapping to a resource type.
            return Ok (pageList);
        }
        #endregion
    }
}
