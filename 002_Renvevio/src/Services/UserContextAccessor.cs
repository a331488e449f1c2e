/*
 * Keeps a user context for one instance and reads it lazily from a distributed cache, under a key
 * built from the current request's claims. The key joins the tenant, a platform number derived
 * from the client and the profile id. DetachAsync removes the entry under that same key.
 * LoadingAsync stores a given context under a key the caller supplies and also keeps it locally.
 * Once the local copy is set, the getter returns it without reading the cache again.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class UserContextAccessor : IUserContextAccessor
    {
        private readonly IDistributedCache _distributedCache;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private UserContext _context;

        public UserContextAccessor(IDistributedCache distributedCache, IHttpContextAccessor httpContextAccessor)
        {
            _distributedCache = distributedCache;
            _httpContextAccessor = httpContextAccessor;
        }

        public UserContext UserContext 
        {
            get
            {
                // The cache is read only while no local copy exists and a request is present.
                // Outside a request the getter returns null unless a context was set. A null cache
                // result means the next get tries the cache again.
                if (_context == null && _httpContextAccessor.HttpContext != null)
                {
                    string key = GetProfileIndex(_httpContextAccessor.HttpContext.User);
                    _context = _distributedCache.GetProtobuf<UserContext>(key);
                }
                return _context;
            }
            set => _context = value;
        }

        private static string GetProfileIndex(ClaimsPrincipal principal)
        {
            string profileId = principal.FindFirst(e => e.Type == "sub")?.Value;
            string tenantId = principal.FindFirst(e => e.Type == "p_sid")?.Value;
            string clientId = principal.FindFirst(e => e.Type == "client_id")?.Value;
            // A missing or unlisted client_id keeps platform 0. For example, tenant "T1", client
            // "app" and sub "42" give "t1/4/42". A missing tenant leaves the first segment empty.
            int platform = 0;
            switch (clientId)
            {
                case "web":
                    platform = 1;
                    break;
                case "designer":
                    platform = 2;
                    break;
                case "app":
                    platform = 4;
                    break;
            }

            return $"{tenantId?.ToLower()}/{platform}/{profileId}";            
        }

        public void Config(UserContext context)
        {
            // This goes through the property setter, so it only replaces the local copy and writes
            // nothing to the cache.
            UserContext = context;
        }

        public async Task DetachAsync()
        {
            if (_httpContextAccessor.HttpContext != null)
            {
                string key = GetProfileIndex(_httpContextAccessor.HttpContext.User);
                await _distributedCache.RemoveAsync(key);
            }
        }

        public Task LoadingAsync(string key, UserContext value)
        {
            // An empty key or a null value leaves both the local copy and the cache unchanged.
            if (!string.IsNullOrEmpty(key) && value != null)
            {
                _context = value;
                _distributedCache.SetProtobuf(key, value);
            }
            return Task.CompletedTask;
        }
    }
}
