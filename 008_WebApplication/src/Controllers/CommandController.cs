/*
 * Serves read and validation endpoints for command entities under api/v1/commands. GetCommand
 * loads one entity by id and prepares its output in one of two ways before mapping it to a
 * CommandResource. CheckCommand maps a posted resource and runs the parse step, then the AST
 * check, without storing anything.
 */
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller and passes through the token and
    /// known-exception filters, whose instances may be reused across requests.
    /// </summary>
    [Route("api/v1/commands")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class CommandController : Controller
    {
        private readonly ILogger _logger;
        private readonly ICommandRepository _repository;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;

        public CommandController(ILogger<CommandController> logger, ICommandRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetCommand(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Ids of zero or less are rejected with the localized parameter error before any
            // repository query runs.
            if (id <= 0) return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));

            var entity = await _repository.GetCommandEntityAsync(e => e.Id == id);

            if (entity is null) return NotFound();

            // An entity with a stored AST is decompressed and then translated back through the
            // injected translator. One without it only has its output formatted. Either path
            // finishes before the mapper reads the entity.
            if (entity.AstCommand != null)
            {
                await _repository.DecompressEntityAsync(entity, 30);
                await _repository.ReverseCommandEntityAsync(entity, translator);
            }
            else
            {
                _repository.FormatEntityOutput(entity);
            }

            var resource = _mapper.Map<CommandResource>(entity);

            return Ok(resource);
        }

        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckCommand(int id, [FromBody]CommandResource resource)
        {
            var entity = _mapper.Map<CommandEntity>(resource);
            // The route id is not read here; the unsaved entity gets Id int.MaxValue. Checks run
            // only when Filter is non-empty. Parsing comes first and the AST check second, and the
            // first non-blank error returns 409. Otherwise the action returns 200 with no body.
            entity.Id = int.MaxValue;
            if (!string.IsNullOrEmpty(entity.Filter))
            {
                var error = await _repository.ParseEntityAsync(entity);
                if (!string.IsNullOrWhiteSpace(error)) return Conflict(error);
                error = await _repository.CheckCommandEntityAstCommandAsync(entity);
                if (!string.IsNullOrWhiteSpace(error)) return Conflict(error);
            }
            return Ok();
        }
    }
}
