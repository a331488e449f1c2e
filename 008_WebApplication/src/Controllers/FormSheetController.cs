/*
 * Declares a controller for the route api/v1/templates/{templateId}/forms/{rid}, which requires a
 * bearer token and runs the token and known-exception filters; it keeps a logger, a template
 * repository and a data-sheet repository, which the constructor receives through dependency
 * injection.
 */
using System.Linq.Expressions;
using AutoMapper;
using Renvevio.Request;
using Renvevio.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using WebApplication.Filters;
using Renvevio.Logging;
using Microsoft.Extensions.Logging;
using Renvevio;

namespace WebApplication.Controllers
{
    /// <summary>
    /// The templateId and rid route segments must be supplied to reach any action here; both
    /// filters are created through the container and, being marked reusable, may be shared between
    /// requests.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/templates/{templateId}/forms/{rid}")]
    public class FormSheetController : Controller
    {
        private readonly ILogger _logger;
        private readonly ITemplateRepository _templateRepository;
        private readonly IDataSheetRepository _dataSheetRepository;

        /// <summary>
        /// The constructor only stores what it is given, so every dependency must be registered
        /// with the container.
        /// </summary>
        public FormSheetController(
            ILogger<FormSheetController> logger,
            ITemplateRepository templateRepository,
            IDataSheetRepository dataSheetRepository)
        {
            _logger = logger;
            _templateRepository = templateRepository;
            _dataSheetRepository = dataSheetRepository;
        }

    }
}
