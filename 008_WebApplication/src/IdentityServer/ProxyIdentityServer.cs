/*
 * Client-side gateway to an identity server that finds the token and revocation endpoints through
 * a cached discovery document and sends requests over one lazily created HttpClient. The authority
 * comes from the IdentityServer:Authority setting when present; otherwise TryInitialize must
 * supply one before the first request. _passed records whether the last request succeeded. When
 * the authority was not configured, a failed request drops the discovery cache so a later
 * TryInitialize can point at a new authority.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Configuration;

namespace WebApplication.IdentityServer
{
    public class ProxyIdentityServer : IIdentityServer, IDisposable
    {
        private bool _passed;
        /// <summary>
        /// True only when no authority came from configuration, so configured discovery is never
        /// discarded.
        /// </summary>
        private readonly bool _reconfiguration;
        private readonly Lazy<HttpClient> _httpClient;
        private Lazy<IDiscoveryCache> _discoveryCache;

        public ProxyIdentityServer(IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _passed = false;
            _httpClient = new Lazy<HttpClient>(() => httpClientFactory.CreateClient());

            var authority = configuration["IdentityServer:Authority"];
            if (!string.IsNullOrEmpty(authority))
            {
                // The discovery policy requires HTTPS exactly when the authority starts with
                // https, so an http authority is accepted as is.
                ConfigDiscovery(authority, authority.StartsWith("https", StringComparison.OrdinalIgnoreCase));
            }

            _reconfiguration = _discoveryCache == null;
        }

        private void ConfigDiscovery(string authority, bool https)
        {
            var policy = new DiscoveryPolicy {RequireHttps = https};
            // The cache gets a factory over _httpClient, so discovery and token calls share the
            // same client.
            var discoveryCache = new DiscoveryCache(authority, () => _httpClient.Value, policy);
            _discoveryCache = new Lazy<IDiscoveryCache>(discoveryCache);
        }

        public bool IsInitialize()
        {
            return _passed;
        }

        public Task TryInitialize(string authority, bool ishttps)
        {
            // Once a request has succeeded, or discovery is already set, the given authority is
            // ignored.
            if (!_passed)
            {
                if (_discoveryCache == null)
                {
                    ConfigDiscovery(authority, ishttps);
                }
            }

            return Task.CompletedTask;
        }

        public async Task<TokenResponse> RequestTokenAsync(TokenRequest request)
        {
            // Requires _discoveryCache to have been set, by configuration or TryInitialize, before
            // the call.
            var disco = await _discoveryCache.Value.GetAsync();
            request.Address = disco.TokenEndpoint;

            var response = await _httpClient.Value.RequestTokenAsync(request);
            _passed = !response.IsError;

            if (response.IsError && _reconfiguration)
            {
                _discoveryCache = null;
            }

            return response;
        }

        public async Task<TokenRevocationResponse> RevokeTokenAsync(TokenRevocationRequest request)
        {
            var disco = await _discoveryCache.Value.GetAsync();
            request.Address = disco.RevocationEndpoint;

            var response = await _httpClient.Value.RevokeTokenAsync(request);
            _passed = !response.IsError;

            if (response.IsError && _reconfiguration)
            {
                _discoveryCache = null;
            }

            return response;
        }

        public void Dispose()
        {
            // Disposes the client only if it was ever created, so an unused instance does not
            // create one just to dispose it.
            if (_httpClient.IsValueCreated)
            {
                _httpClient.Value.Dispose();
            }
        }
    }
}
