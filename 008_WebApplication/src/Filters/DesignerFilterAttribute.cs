/*
 * Action filter that refuses the action unless the current user has a scope claim equal to
 * designer, the scope only the designer client in Config may request. Failure throws
 * DesignerException, which KnownExceptionFilterAttribute turns into a 401 response.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using WebApplication.Exceptions;

namespace WebApplication.Filters
{
    /// <summary>
    /// 鉴权token过滤器
    /// </summary>
    public class DesignerFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);

            var scope = context.HttpContext.User.FindFirst(e =>
                (e.Type == "scope" && e.Value == "designer"));

            if (scope == null)
            {
                throw new DesignerException("Designer permission not granted");
            }
        }
    }
}
