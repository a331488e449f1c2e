/*
 * Routes authentication calls for runtime login schemes to handlers obtained from the handler
 * provider. Challenge and forbid require a handler and throw InvalidOperationException when there
 * is none. Authenticate and remote-callback handling return a failed result instead. Sign-in and
 * sign-out always throw NotSupportedException.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Authentication through the schemes added at runtime: challenge, callback handling,
    /// authenticate and forbid go to the scheme's handler. Signing in and out is not done by
    /// these remote schemes.
    /// </summary>
    public class ExtAuthenticationService : IExtAuthenticationService
    {
        private readonly IExtAuthenticationSchemeProvider _schemes;
        private readonly IExtAuthenticationHandlerProvider _handlers;

        public ExtAuthenticationService(IExtAuthenticationSchemeProvider schemes, IExtAuthenticationHandlerProvider handlers)
        {
            _schemes = schemes;
            _handlers = handlers;
        }

        public async Task<HandleRequestResult> HandleRequestAsync(HttpContext context, params string[] names)
        {
            // The names are joined by the scheme provider with ':' and empty parts are dropped,
            // e.g. ("ab12", "google") becomes "ab12:google" and (null, "google") becomes "google".
            var handler = await _handlers.GetHandlerAsync(context, _schemes.SchemeName(names));
            // Only a handler that implements the extended handler interface can process the
            // callback request; any other handler gets the same failed result as when there is no
            // handler.
            if (handler is IExtAuthenticationHandler ext)
            {
                return await ext.HandleRequestAsync();
            }
            return HandleRequestResult.Fail($"The login scheme {_schemes.SchemeName(names)} is not available.");
        }

        public async Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string scheme)
        {
            var handler = await _handlers.GetHandlerAsync(context, scheme);
            // When no handler is available, the caller gets a failed result rather than an
            // exception and can treat it like a rejected login.
            return handler == null
                ? AuthenticateResult.Fail($"The login scheme {scheme} is not available.")
                : await handler.AuthenticateAsync();
        }

        public async Task ChallengeAsync(HttpContext context, string scheme, AuthenticationProperties properties)
            => await (await GetRequiredHandlerAsync(context, scheme)).ChallengeAsync(properties);

        public async Task ForbidAsync(HttpContext context, string scheme, AuthenticationProperties properties)
            => await (await GetRequiredHandlerAsync(context, scheme)).ForbidAsync(properties);

        public Task SignInAsync(HttpContext context, string scheme, ClaimsPrincipal principal, AuthenticationProperties properties)
            => throw new NotSupportedException($"The login scheme {scheme} does not sign in.");

        public Task SignOutAsync(HttpContext context, string scheme, AuthenticationProperties properties)
            => throw new NotSupportedException($"The login scheme {scheme} does not sign out.");

        /// <summary>
        /// Shared by challenge and forbid: an unavailable scheme ends the call with
        /// InvalidOperationException before the handler is used.
        /// </summary>
        private async Task<IAuthenticationHandler> GetRequiredHandlerAsync(HttpContext context, string scheme)
            => await _handlers.GetHandlerAsync(context, scheme)
               ?? throw new InvalidOperationException($"The login scheme {scheme} is not available.");
    }
}
