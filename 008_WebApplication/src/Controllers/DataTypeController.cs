/*
 * Returns every data type at api/v1/datatypes to Bearer-authenticated callers. It loads the
 * entities through IDataTypeRepository and maps them to DataTypeResource objects with AutoMapper,
 * with no paging or filtering.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/datatypes")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataTypeController : Controller
    {
        private readonly IDataTypeRepository _repository;
        private readonly IMapper _mapper;

        public DataTypeController(IDataTypeRepository repository, IMapper mapper)
        {
            _repository = repository;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // The whole list comes back in one response. An empty repository result maps to an
            // empty JSON array.
            var entityList = await _repository.GetDataTypeList();
            var resourceList = _mapper.Map<IList<DataTypeResource>>(entityList);
            return Ok(resourceList);
        }
    }
}
