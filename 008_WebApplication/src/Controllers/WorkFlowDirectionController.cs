/*
 * Exposes one authenticated POST endpoint that maps a workflow direction resource to its entity
 * and passes it, with the caller's profile, to the workflow repository for a command check. A
 * non-blank string from the repository becomes a 409 Conflict body, and an empty or blank one
 * becomes 204 No Content. A null or invalid body is rejected with a localized 400 before the
 * repository is called.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using WebApplication.Models;
using WebApplication.Filters;
using Renvevio.Resources;
using Newtonsoft.Json.Linq;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/workflowdirections")]
    [ApiController]
    public class WorkFlowDirectionController : Controller
    {
        private readonly ILogger _logger;
        private readonly IWorkFlowRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IMapper _mapper;

        public WorkFlowDirectionController(ILogger<WorkFlowDirectionController> logger,
            IWorkFlowRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper
            )
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;            
        }     

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}")]
        public async Task<IActionResult> CheckSqlCommand(int id, [FromBody] WorkFlowDirectionResource resource)
        {
            if (resource == null || !ModelState.IsValid) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));      
            var entity = _mapper.Map<WorkFlowDirectionEntity>(resource);      
            // The cast requires the authenticated principal to be a UserPrincipal; its Profile is
            // the user context the repository check runs under.
            var context = ((UserPrincipal)HttpContext.User).Profile;
            var response = await _repository.CheckWorkFlowDirectionCommand(entity, context);      
            // The repository reports a problem by returning text rather than throwing, so
            // whitespace-only text counts as success.
            if(!string.IsNullOrWhiteSpace(response)) return Conflict(response); 
            return NoContent();
        }
    }
}
