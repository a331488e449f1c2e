/*
 * Returns one workflow activity, either by id or, when id is zero or negative, the head activity
 * of the given workflow, mapped to WorkFlowActivityResource and optionally reduced to the
 * requested fields.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Exceptions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using WebApplication.Extensions;
using Newtonsoft.Json;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    #region WorkFlowActivityController
    /// <summary>
    /// The workflow activity controller.
    /// </summary>
    [ApiController]
    [Route("api/v1/workflowactivitys")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WorkFlowActivityController : Controller
    {
        #region fields
        private readonly ILogger _logger = null;
        private readonly IWorkFlowRepository _repository = null;
        private readonly IStringLocalizer _stringLocalizer = null;
        private readonly IMapper _mapper = null;
        #endregion
        #region .ctor
        /// <summary>
        /// The contructor of WorkFlowActivityController.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="repository">The repository.</param>
        public WorkFlowActivityController(ILogger<WorkFlowActivityController> logger,
            IWorkFlowRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }
        #endregion

        /// <summary>
        /// The search a workflow activity.
        /// </summary>
        /// <param name="id">The workflow activity id.</param>
        /// <param name="workflow">The workflow id.</param>
        /// <param name="fields">the required to dynamic field or null.</param>
        /// <returns>the workflow activity.</returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetWorkFlowActivity(int id, [FromQuery] int workflow = 0, [FromQuery] string fields = null)
        {
            // The default lookup matches on id alone.
            var predicate = ExpressionBuilder.True<WorkFlowActivityEntity>()
                .And(e => e.Id == id);

            // A non-positive id switches to lookup by workflow: GET .../0?workflow=7 first checks
            // that workflow 7 exists, then looks for the activity with Owner 7 and Type Head.
            // Since workflow defaults to 0, omitting it returns NotFound unless a workflow with Id
            // 0 exists.
            if (id <= 0)
            {
                if (!await _repository.CheckConflictAsync<WorkFlowEntity>(e => e.Id == workflow))
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlow));
                }

                // Replaces the id predicate instead of extending it, so the head lookup ignores id
                // entirely.
                predicate = ExpressionBuilder.True<WorkFlowActivityEntity>()
                      .And(e => e.Owner == workflow)
                      .And(e => e.Type == (int)WorkflowActivityType.Head);
            }

            var entity = await _repository.QueryWorkFlowActivity(predicate);

            // Both a missing id and a workflow with no head activity end here with the activity
            // NotFound message.
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.WorkFlowActivity));
            }

            var result = _mapper.Map<WorkFlowActivityResource>(entity);

            // A null, empty or whitespace-only fields value returns the full resource; otherwise a
            // list such as "id,name" is passed to ToDynamic.
            return string.IsNullOrWhiteSpace(fields) ? Ok(result) :
                Ok(result.ToDynamic(fields));
        }
    }
    #endregion
}
