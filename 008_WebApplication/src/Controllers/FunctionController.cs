/*
 * Serves read-only function data. One action lists function records from the repository and the
 * other looks one up by id; both map the entities into resource types with AutoMapper before
 * returning 200. Bad ids get 400 and missing records get 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Renvevio.Interfaces;
using WebApplication.Filters;
using System.Threading.Tasks;
using System.Collections.Generic;
using Renvevio.Resources;
using AutoMapper;
using Renvevio.DomainModels;
using System.Linq.Expressions;

namespace WebApplication.Controllers
{
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/functions")]
    public class FunctionController : Controller
    {
        private readonly IFunctionRepository _repository;
        private readonly IMapper _mapper;

        public FunctionController(
            IFunctionRepository functionRepository,
            IMapper mapper)
        {
            _repository = functionRepository;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // The lambda on State is handed to the repository unchanged; how it filters or orders
            // the list is decided there. The resulting entities are mapped as a list of
            // NodeFunctionTypeResource.
            var functions = await _repository.GetFunctionLists(e => e.State);
            var nodeResources = _mapper.Map<IList<NodeFunctionTypeResource>>(functions);
            return Ok(nodeResources);
        }

        /// <summary>
        /// The route name GetFunction lets other actions build a link to this endpoint by name.
        /// </summary>
        [HttpGet("{id}", Name = "GetFunction")]
        public async Task<IActionResult> GetFunction(int id)
        {
            // Only negative ids are rejected up front; zero still reaches the repository, and a
            // null result there becomes 404.
            if (id < 0) return BadRequest();
            var functionEntity = await _repository.GetFunction(id);
            if (functionEntity == null) return NotFound();
            var nodeFunctionResource = _mapper.Map<NodeFunctionResource>(functionEntity);
            return Ok(nodeFunctionResource);
        }
    }
}
