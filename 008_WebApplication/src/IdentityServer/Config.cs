/*
 * Defines the identity resources, the single API resource and the four password-grant clients that
 * IdentityServer is configured from. Every API and client secret is hashed from the writable
 * Secret field. That field must be assigned before GetApis or GetClients is called, because
 * RenvevioSecret reads its value at the moment of each call. Each client's custom scope is one of
 * the strings listed in RenvevioScopes.
 */
using System.Collections.Generic;
using IdentityServer4.Models;

namespace WebApplication.IdentityServer
{
    public static class Config
    {
        public const string Designer = "designer";
        public const string Web = "web";
        public const string App = "app";
        public const string Console = "console";
        /// <summary>
        /// Unlike the constants around it, this field is static and writable. Objects already
        /// returned by GetApis or GetClients keep the hash of whatever value it held when they were
        /// built.
        /// </summary>
        public static string Secret = "secret"; // set from the setting IdentityServerOption:Secret at start
        public const string NonDesigner = "non-designer";

        public static IEnumerable<IdentityResource> GetIdentityResources()
        {
            return new List<IdentityResource>
            {
                new IdentityResources.OpenId(),
                new IdentityResources.Profile()
            };
        }

        public static IEnumerable<ApiResource> GetApis()
        {
            return new List<ApiResource>
            {
                new ApiResource("renvevio", "Renvevio Api")
                {
                    // ApiSecrets holds the hash the API resource itself authenticates with, for
                    // example when it calls the introspection endpoint.
                    Scopes = RenvevioScopes,
                    ApiSecrets = {RenvevioSecret}
                }
            };
        }

        /// <summary>
        /// Because it is expression-bodied, each use builds a new Secret from a fresh SHA-256 hash
        /// of the current Secret string. The API and all four clients therefore carry the same
        /// hashed value.
        /// </summary>
        private static Secret RenvevioSecret => new Secret(Secret.Sha256());

        /// <summary>
        /// This one list instance is shared by every ApiResource that GetApis creates. Its literals
        /// match the Designer, NonDesigner and Console constants used in AllowedScopes below.
        /// </summary>
        private static readonly ICollection<Scope> RenvevioScopes = new List<Scope>
        {
            new Scope("designer"),
            new Scope("non-designer"),
            new Scope("console")
        };

        /// <summary>
        /// Builds four clients that differ only in id, name and custom scope. Web and app both get
        /// non-designer, designer gets designer and console gets console.
        /// </summary>
        public static IEnumerable<Client> GetClients()
        {
            // Token settings are in seconds. Access tokens last 3600 (one hour). With sliding
            // expiration, each refresh extends a refresh token by up to 432000 (five days) but
            // never past 604800 (seven days) from first issue. OneTimeOnly replaces the refresh
            // token on every use.
            return new List<Client>
            {
                new Client
                {
                    // Under the resource owner password grant, the client sends the user's name
                    // and password with its own secret straight to the token endpoint.
                    // AllowOfflineAccess lets it also request a refresh token.
                    ClientId = Web,
                    ClientName = "web client",
                    AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                    ClientSecrets = {RenvevioSecret},
                    AllowedScopes = {"openid", "profile", NonDesigner},

                    AllowOfflineAccess = true,
                    AccessTokenLifetime = 3600,
                    AbsoluteRefreshTokenLifetime = 604800,
                    SlidingRefreshTokenLifetime = 432000,
                    RefreshTokenExpiration = TokenExpiration.Sliding,
                    RefreshTokenUsage = TokenUsage.OneTimeOnly,
                    AccessTokenType = AccessTokenType.Jwt,
                },
                new Client
                {
                    ClientId = App,
                    ClientName = "app client",
                    AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                    ClientSecrets = {RenvevioSecret},
                    AllowedScopes = {"openid", "profile", NonDesigner},

                    AllowOfflineAccess = true,
                    AccessTokenLifetime = 3600,
                    AbsoluteRefreshTokenLifetime = 604800,
                    SlidingRefreshTokenLifetime = 432000,
                    RefreshTokenExpiration = TokenExpiration.Sliding,
                    RefreshTokenUsage = TokenUsage.OneTimeOnly,
                    AccessTokenType = AccessTokenType.Jwt,
                },
                new Client
                {
                    ClientId = Designer,
                    ClientName = "designer client",
                    AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                    ClientSecrets = {RenvevioSecret},
                    AllowedScopes = {"openid", "profile", Designer},

                    AllowOfflineAccess = true,
                    AccessTokenLifetime = 3600,
                    AbsoluteRefreshTokenLifetime = 604800,
                    SlidingRefreshTokenLifetime = 432000,
                    RefreshTokenExpiration = TokenExpiration.Sliding,
                    RefreshTokenUsage = TokenUsage.OneTimeOnly,
                    AccessTokenType = AccessTokenType.Jwt,
                },
                new Client
                {
                    ClientId = Console,
                    ClientName = "console client",
                    AllowedGrantTypes = GrantTypes.ResourceOwnerPassword,
                    ClientSecrets = {RenvevioSecret},
                    AllowedScopes = {"openid", "profile", Console},

                    AllowOfflineAccess = true,
                    AccessTokenLifetime = 3600,
                    AbsoluteRefreshTokenLifetime = 604800,
                    SlidingRefreshTokenLifetime = 432000,
                    RefreshTokenExpiration = TokenExpiration.Sliding,
                    RefreshTokenUsage = TokenUsage.OneTimeOnly,
                    AccessTokenType = AccessTokenType.Jwt,
                }
            };
        }
    }
}
