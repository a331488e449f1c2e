/*
 * Action filter that looks up the cached UserContext for the request's profile index in the
 * distributed cache. When an entry is found, it replaces HttpContext.User with a UserPrincipal
 * built from that entry and the original principal, so later filters and the action see the cached
 * context. A missing entry throws TokenException carrying the index, which
 * KnownExceptionFilterAttribute maps to 401.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Distributed;
using Renvevio.DomainModels;
using Renvevio.Localization;
using WebApplication.Exceptions;
using WebApplication.Models;

namespace WebApplication.Filters
{
    /// <summary>
    /// 鉴权token过滤器
    /// </summary>
    public class TokenFilterAttribute : ActionFilterAttribute
    {
        private readonly IDistributedCache _distributedCache;

        public TokenFilterAttribute(IDistributedCache distributedCache)
        {
            _distributedCache = distributedCache;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);

            var index = context.HttpContext.GetProfileIndex();
            var userContext = _distributedCache.GetProtobuf<UserContext>(index);
            if (userContext == null)
            {
                throw new TokenException("You have logged out, please login again")
                {
                    Index = index
                };
            }

            var user = context.HttpContext.User;

            // Overwrite context user
            context.HttpContext.User = new UserPrincipal(userContext, user);
        }
    }
}
