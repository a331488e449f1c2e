/*
 * Exception filter that converts TokenException, DesignerException and ConsoleException into a
 * ResponseWrapper JSON body with status 401. It logs the exception type before the switch and the
 * response status code after it. Any other exception gets no result and stays unhandled, so it
 * continues through the rest of the error pipeline.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using WebApplication.Exceptions;

namespace WebApplication.Filters
{
    public class KnownExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILogger _logger;

        public KnownExceptionFilterAttribute(ILogger<KnownExceptionFilterAttribute> logger)
        {
            _logger = logger;
        }

        public override void OnException(ExceptionContext context)
        {
            _logger.LogWarning(context.Exception, $"known exception filter begin process, type={context.Exception.GetType()}");

            switch (context.Exception)
            {
                case TokenException _:
                    ProcessTokenException(_logger, context);
                    break;
                case DesignerException _:
                case ConsoleException _:
                    ProcessPermissionException(_logger, context);
                    break;
            }

            _logger.LogWarning($"known exception filter end process, status code={context.HttpContext.Response.StatusCode}");
        }

        private static void ProcessTokenException(ILogger logger, ExceptionContext context)
        {
            context.Result = new JsonResult(new ResponseWrapper<string>(context.Exception.Message ?? "Invalid token value"));
            context.HttpContext.Response.StatusCode = 401;
            // Clearing Exception after its Message has been read marks the exception as handled
            // for MVC, so the JsonResult is written instead of the error propagating.
            context.Exception = null;
        }

        private static void ProcessPermissionException(ILogger logger, ExceptionContext context)
        {
            context.Result = new JsonResult(new ResponseWrapper<string>(context.Exception.Message ?? "Invalid permission value"));
            context.HttpContext.Response.StatusCode = 401;
            context.Exception = null;
        }
    }
}
