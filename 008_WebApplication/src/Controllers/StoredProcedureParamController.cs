using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Renvevio.Request;
using Renvevio.Interfaces;
using Renvevio.Resources;
using Renvevio.DomainModels;
using Renvevio.Logging;
using WebApplication.Filters;
using System;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Stored Procedure param Controller
    /// </summary>
    [Route("api/v1/storedprocedureparams")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class StoredProcedureParamController : Controller
    {
        /// <summary>
        /// log service
        /// </summary>
        /// <value></value>
        private readonly ILogger _logger;
        /// <summary>
        /// repository
        /// </summary>
        /// <value></value>
        private readonly IStoredProcedureRepository _repository;
        /// <summary>
        /// string localizer
        /// </summary>
        /// <value></value>
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Mapper
        /// </summary>
        /// <value></value>
        private readonly IMapper _mapper;
        /// <summary>
        /// Stored Procedure param constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="repository"></param>
        /// <param name="stringLocalizer"></param>
        /// <param name="mapper"></param>
        public StoredProcedureParamController(ILogger<StoredProcedureParamController> logger, IStoredProcedureRepository repository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// storedProcedure param list
        /// </summary>
        /// <param name="request">request params</param>
        /// <returns>storedProcedure param list</returns>
        /// <response code="200">Ok</response>
        /// <response code="400">Paramter Error</response>
        [HttpGet]
        public async Task<IActionResult> GetStoredProcedureParam([FromQuery]StoredProcedurePagingRequest request)
        {
            if (request == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }            
            var param = await _repository.GetStoredProcedureParam(request);
            var resources = _mapper.Map<IList<StoredProcedureParamResource>>(param);

            Response.Headers.AddXPagination(param);
            return Ok(resources);
        }   
    }
}
