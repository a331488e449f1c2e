using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// The login schemes of all solutions, added at runtime. A scheme is known by its solution key
    /// and identity name together ("key:name"), so two solutions may use the same name. A scheme
    /// marked deleted stays until its last handler ends, then leaves by itself.
    /// </summary>
    public class ExtAuthenticationSchemeProvider : IExtAuthenticationSchemeProvider
    {
        private const char Separator = ':';
        private readonly ConcurrentDictionary<string, AuthenticationScheme> _schemes =
            new ConcurrentDictionary<string, AuthenticationScheme>(StringComparer.OrdinalIgnoreCase);

        public Task<AuthenticationScheme> GetSchemeAsync(params string[] names)
        {
            _schemes.TryGetValue(SchemeName(names), out var scheme);
            return Task.FromResult(scheme);
        }

        public bool TryAddScheme(AuthenticationScheme scheme)
        {
            if (scheme == null)
            {
                return false;
            }
            var name = SchemeName(scheme);
            if (scheme is ExtAuthenticationScheme ext)
            {
                ext.SchemeDestroyed += e => _schemes.TryRemove(new System.Collections.Generic.KeyValuePair<string, AuthenticationScheme>(SchemeName(e), e));
            }
            // A deleted scheme still held by handlers gives way to its successor.
            return _schemes.AddOrUpdate(name, scheme,
                (key, existing) => existing is ExtAuthenticationScheme old && old.Deleted ? scheme : existing) == scheme;
        }

        public void RemoveScheme(params string[] names)
        {
            _schemes.TryRemove(SchemeName(names), out _);
        }

        public string SchemeName(params string[] names)
            => string.Join(Separator, (names ?? Array.Empty<string>()).Where(e => !string.IsNullOrEmpty(e)));

        public string SchemeName(AuthenticationScheme scheme)
            => scheme is ExtAuthenticationScheme ext ? SchemeName(ext.Owner, ext.Name) : scheme?.Name;
    }
}
