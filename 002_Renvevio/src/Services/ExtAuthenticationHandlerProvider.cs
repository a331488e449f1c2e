/*
 * Resolves one initialized authentication handler per scheme name and caches it in this instance.
 * On the first call for a name, it looks the scheme up in the runtime scheme provider and returns
 * null when the scheme is absent or reports itself unavailable. Otherwise it builds the handler
 * from the request's services (or the root provider when those are null), runs InitializeAsync
 * with the scheme and this request's context, and keeps the handler so later calls for that name
 * return the same object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Creates the handler of a runtime scheme once per request and scheme, initialized for the
    /// request.
    /// </summary>
    public class ExtAuthenticationHandlerProvider : IExtAuthenticationHandlerProvider
    {
        private readonly IExtAuthenticationSchemeProvider _schemes;
        private readonly IServiceProvider _services;
        /// <summary>
        /// Keys compare case-insensitively, so "Key:Name" and "key:name" share one cached handler.
        /// </summary>
        private readonly Dictionary<string, IAuthenticationHandler> _handlers =
            new Dictionary<string, IAuthenticationHandler>(StringComparer.OrdinalIgnoreCase);

        public ExtAuthenticationHandlerProvider(IExtAuthenticationSchemeProvider schemes, IServiceProvider services)
        {
            _schemes = schemes;
            _services = services;
        }

        public async Task<IAuthenticationHandler> GetHandlerAsync(HttpContext context, string authenticationScheme)
        {
            // A cached handler is returned as it is; the scheme is not looked up again, so its
            // availability is not rechecked.
            if (_handlers.TryGetValue(authenticationScheme, out var handler))
            {
                return handler;
            }
            var scheme = await _schemes.GetSchemeAsync(authenticationScheme);
            if (scheme == null || (scheme is ExtAuthenticationScheme ext && !ext.Available()))
            {
                return null;
            }
            // A handler registered in the container is used first; otherwise one is constructed
            // with its constructor dependencies taken from the same provider.
            handler = (context.RequestServices ?? _services).GetService(scheme.HandlerType) as IAuthenticationHandler
                ?? ActivatorUtilities.CreateInstance(context.RequestServices ?? _services, scheme.HandlerType) as IAuthenticationHandler;
            if (handler != null)
            {
                await handler.InitializeAsync(scheme, context);
                // Only a handler that was resolved and initialized is cached; a null result is not
                // stored, so a later call for the name tries again.
                _handlers[authenticationScheme] = handler;
            }
            return handler;
        }
    }
}
