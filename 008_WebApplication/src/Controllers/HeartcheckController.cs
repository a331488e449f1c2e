/*
 * Handles the client heartbeat. It reads the caller's session, user and client claims, turns the
 * client into an endpoint code, and asks IUserStatics which users should be removed for that
 * session and endpoint. For those users it deletes matching credentials, removes their cache
 * entries and detaches them, leaving out the caller. Finally it extends the caller's still-valid
 * credentials to four hours from now.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using WebApplication.Filters;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace WebApplication.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Route("api/v1/heart")]
    [ApiController]
    public class HeartcheckController : Controller
    {
        private readonly ILogger _logger;
        private readonly IUserStatics _userStatics;
        private readonly IDistributedCache _distributedCache;

        public HeartcheckController(
            ILogger<HeartcheckController> logger,
            IUserStatics userStatics,
            IDistributedCache distributedCache)
        {
            _logger = logger;
            _userStatics = userStatics;
            _distributedCache = distributedCache;
        }

        [HttpPost]
        public async Task<IActionResult> Heart([FromServices] ICredentialRepository repository)
        {
            var principle = HttpContext.User;
            // If the p_sid claim is missing, the null-conditional skips the whole chain and sid is
            // null; otherwise it is lower-cased, so cache keys always use lower case.
            var sid = principle.FindFirst(e => e.Type == "p_sid")?.Value.ToLower();
            // A missing or non-numeric sub claim makes TryParse fail and leaves uid at 0.
            int.TryParse(principle.FindFirst(e => e.Type == "sub")?.Value, out var uid);

            var endPoint = principle.FindFirst(e => e.Type == "client_id").Value;
            var currentEndPoint = 0;
            // Endpoint codes are 1, 2 and 4. Any other client gets a plain 200 and nothing is
            // refreshed or removed.
            switch (endPoint)
            {
                case "web": currentEndPoint = 1; break;
                case "designer": currentEndPoint = 2; break;
                case "app": currentEndPoint = 4; break;
                default: return Ok();
            }

            // The returned collection of user ids drives everything below; when it is empty, only
            // the expiry extension at the end runs.
            var removeUser = _userStatics.IdentityRefresh(sid, currentEndPoint, uid);
            if (removeUser.Count > 0)
            {
                // The min and max give the query a range bound alongside Contains; for removeUser
                // {3, 7, 9} it matches UserId 3 to 9 and then keeps only those three ids.
                int minId = removeUser.Min();
                int maxId = removeUser.Max();
                // The predicate starts as a match-nothing expression and is always replaced by one
                // of the two branches.
                Expression<Func<CredentialEntity, bool>> predicate = e => false;
                if (currentEndPoint == 2)
                {
                    // For the designer endpoint (code 2), credentials whose Type is not 2 are
                    // deleted; the caller's own uid is always excluded.
                    predicate = e => e.UserId != uid && e.UserId >= minId && e.UserId <= maxId && removeUser.Contains(e.UserId) && (e.Type != 2 || e.Type == 5);
                }
                else
                {
                    // For the web and app endpoints, only credentials of Type 2 are deleted, again
                    // never the caller's.
                    predicate = e => e.UserId != uid && e.UserId >= minId && e.UserId <= maxId && removeUser.Contains(e.UserId) && e.Type == 2;
                }

                // The count of deleted credentials is kept only for the log line below; SaveAsync
                // commits the delete.
                var credentialNum = await repository.DeleteCredential(predicate);
                await repository.SaveAsync();

                // Each removed user except the caller loses the cache entry keyed
                // sid/endpoint/user, for example "abc/1/7", and is then detached in IUserStatics.
                foreach (var user in removeUser.Where(e => e != uid))
                {
                    await _distributedCache.RemoveAsync($"{sid}/{currentEndPoint}/{user}");
                    _userStatics.IdentityDetach(sid, currentEndPoint, user);
                }
                _logger.LogInformation($"Heartbeat of uid={uid}, remove expired token of user = {string.Join(",", removeUser)}, remove credential num = {credentialNum}");
            }

            // The new expiry is UTC now plus four hours, so a heartbeat at 10:00 UTC sets it to
            // 14:00 UTC. Only the caller's credentials that have not yet expired are updated;
            // expired ones stay expired.
            var current = DateTime.UtcNow;
            var stamp = current.AddHours(4);
            await repository.UpdateCredential(e => e.UserId == uid && e.ExpiredDate > current, e => new CredentialEntity { ExpiredDate = stamp });
            return Ok();
        }
    }
}
