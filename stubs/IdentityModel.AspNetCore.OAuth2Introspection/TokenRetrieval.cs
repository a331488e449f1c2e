// Stand-in for the TokenRetrieval helper of the IdentityModel.AspNetCore.OAuth2Introspection
// package: its only served version (6.2.0) needs IdentityModel 6, while IdentityServer4 3.0.0 is
// built on IdentityModel 4. Only the member the controllers call.
using System;
using Microsoft.AspNetCore.Http;

namespace IdentityModel.AspNetCore.OAuth2Introspection
{
    public static class TokenRetrieval
    {
        /// <summary>
        /// Reads the token after "scheme " in the Authorization header; null when there is none.
        /// </summary>
        public static Func<HttpRequest, string> FromAuthorizationHeader(string scheme = "Bearer")
        {
            return request =>
            {
                string authorization = request.Headers["Authorization"];
                if (string.IsNullOrEmpty(authorization))
                {
                    return null;
                }

                if (authorization.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase))
                {
                    return authorization.Substring(scheme.Length + 1).Trim();
                }

                return null;
            };
        }
    }
}
