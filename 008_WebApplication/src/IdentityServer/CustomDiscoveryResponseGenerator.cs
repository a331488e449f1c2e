/*
 * Discovery document generator that publishes IdentityServer endpoints under an api/v1/ path
 * segment while leaving the key set address at the root.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer4.Configuration;
using IdentityServer4.ResponseHandling;
using IdentityServer4.Services;
using IdentityServer4.Stores;
using IdentityServer4.Validation;
using Microsoft.Extensions.Logging;

namespace WebApplication.IdentityServer
{
    public class CustomDiscoveryResponseGenerator : DiscoveryResponseGenerator
    {
        public CustomDiscoveryResponseGenerator(
            IdentityServerOptions options,
            IResourceStore resourceStore,
            IKeyMaterialService keys,
            ExtensionGrantValidator extensionGrants,
            SecretParser secretParsers,
            IResourceOwnerPasswordValidator resourceOwnerValidator,
            ILogger<DiscoveryResponseGenerator> logger) 
            : base(options, resourceStore, keys, extensionGrants, secretParsers, resourceOwnerValidator, logger)
        {
        }

        public override async Task<Dictionary<string, object>> CreateDiscoveryDocumentAsync(string baseUrl, string issuerUri)
        {
            // Appending api/v1/ to baseUrl makes every endpoint URL the base class builds carry
            // that segment, so a connect/token endpoint is published as api/v1/connect/token below
            // the base address.
            var config = await base.CreateDiscoveryDocumentAsync(baseUrl + "api/v1/", issuerUri);

            // Only jwks_uri is reverted. Replace removes every occurrence of api/v1/, and the
            // entry is left untouched when it is absent or not a string.
            if (config.TryGetValue(OidcConstants.Discovery.JwksUri, out var obj) && obj is string url)
            {
                config[OidcConstants.Discovery.JwksUri] = url.Replace("api/v1/",string.Empty);
            }

            return config;
        }
    }
}
