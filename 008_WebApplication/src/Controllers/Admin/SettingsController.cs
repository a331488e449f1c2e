/*
 * Serves the admin endpoints that read and save the online office option. The GET action returns
 * the option value bound for the current request. The POST action hands the posted option to its
 * own PersistAsync, which reports failure by returning an exception rather than throwing it, and
 * turns that into a 409 with a localized message. Every action passes the bearer token and
 * known-exception filters, and the POST action also runs the console and client IP filters.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Renvevio.Options;
using Renvevio.Logging;
using WebApplication.Filters;
using Renvevio.Interfaces;

namespace WebApplication.Controllers.Admin
{
    [ApiController]
    [Route("api/v1/admin/settings")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true, Order = 1)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true, Order = 2)]
    public class SettingsController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer _localizer;

        public SettingsController(ILogger<SettingsController> logger,
                                  IStringLocalizer localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        [HttpGet("onlineoffice")]
        public async Task<IActionResult> GetOnlineOffice([FromServices] IOptionsSnapshot<OnlineOfficeOption> onlineOffice)
        {
            await Task.CompletedTask;
            // IOptionsSnapshot computes its value once per request scope, so each GET reads the
            // option as bound for that request.
            var option = onlineOffice.Value;
            return Ok(option);
        }

        [HttpPost("onlineoffice")]
        [TypeFilter(typeof(ConsoleFilterAttribute), IsReusable = true, Order = 1)]
        [TypeFilter(typeof(ClientIpCheckFilterAttribute), IsReusable = true, Order = 2)]
        public async Task<IActionResult> SetOnlineOffice([FromBody] OnlineOfficeOption option)
        {
            await Task.CompletedTask;
            // A null result means the save succeeded; a non-null exception is logged as a warning
            // and the caller gets 409 rather than 500.
            var ex = await option.PersistAsync();
            if (ex != null)
            {
                _logger.LogWarning(ex, "Saving online office setting failure");
                return Conflict(_localizer.GetString(LoggingEvents.SaveServerError, string.Empty));
            }
            return Ok();
        }
    }
}
