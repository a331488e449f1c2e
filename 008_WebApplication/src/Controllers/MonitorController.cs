/*
 * Lets an authenticated user page through active login tokens and force chosen sessions to log
 * out. Listing maps the monitor service's tokens to resources. Deleting loads the matching token
 * entities and refuses if the caller would remove their own Designer session. It then deletes
 * those tokens, logs the action, removes credentials by endpoint type, clears each session's
 * distributed-cache entry and detaches it from IUserStatics, all before one SaveAsync. Two private
 * helpers build a login bucket name from a solution and an endpoint type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WebApplication.Filters;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using Microsoft.Extensions.Caching.Distributed;

namespace WebApplication.Controllers
{
    /// <summary>
    /// All actions need a JWT bearer token and pass through the token and known-exception filters.
    /// </summary>
    [ApiController]
    [Route("api/v1/monitors")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
	public class MonitorController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _localizer;
        private readonly IMonitorService _monitor;
        private readonly IDistributedCache _cache;

        public MonitorController(ILogger<MonitorController> logger, IMapper mapper,
            IStringLocalizer localizer, IMonitorService monitor,
            IDistributedCache cache)
        {
            _logger = logger;
            _mapper = mapper;
            _localizer = localizer;
            _monitor = monitor;
            _cache = cache;
        }
        
        [HttpGet("users")]
        public async Task<IActionResult> GetLoginUsers([FromQuery]MonitorPagingRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            
            var list = await _monitor.GetLoginUserAsync(request);
            var result = _mapper.Map<IList<IdentityUserTokenResource>>(list);
            // The pagination header is taken from the service result before the mapped resources
            // are changed.
            Response.Headers.AddXPagination(list);

            foreach (var e in result)
            {
                // Every returned token is reported as not expired, whatever value the mapping
                // produced.
                e.Expired = false;
            }
            
            return Ok(result);
        }

        [HttpDelete("users")]
        public async Task<IActionResult> DeleteLoginUsers([FromQuery]string[] list,
            [FromServices] ICredentialRepository credential, [FromServices] IUserStatics userStatics)
        {
            if (list == null || !ModelState.IsValid)
            {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }

            // An empty id list returns 204 without calling the service.
            if (!list.Any())
            {
                return NoContent();
            }
            
            // Ids with no matching token are ignored. If none match, the action also returns 204.
            var entity = await _monitor.GetEntityListAsync<IdentityUserTokenEntity>(e => list.Contains(e.Id));
            if (!entity.Any())
            {
                return NoContent();
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            // Returns 409 when any selected token is the caller's own Designer session. The
            // caller's sessions on other endpoints can still be removed.
            if (entity.Any(e => e.UserId == user.Id && e.EndPoint == (int)EndPointType.Designer))
            {
                return Conflict(_localizer.GetString(LoggingEvents.NotKickoutSelfForDesigner));
            }
            
            await _monitor.DeleteLoginUsers(entity);
            
            await _monitor.AddSystemLog(new LogEntity()
            {
                Operation = _localizer.GetString(CoreString.OpObjectDelete, CoreString.LoginUser),
                ObjectName = string.Join(',', list)
            });

            var principal = HttpContext.User;
            // The p_sid claim is read once and reused for every removed session's cache key and
            // detach call.
            var sid = principal.FindFirst(x => x.Type == "p_sid")?.Value;
            foreach (var item in entity)
            {
                // Designer sessions lose the user's Template, Workflow, Chart, DataView and
                // Strategy credentials, and other endpoints lose only Report credentials. Matching
                // is by user id, so all of that user's credentials of those types go, not just
                // this session's.
                if (item.EndPoint == (int) EndPointType.Designer)
                {
                    await credential.DeleteCredential(e => item.UserId == e.UserId &&
                        (e.Type == (int)CredentialType.Template ||
                         e.Type == (int)CredentialType.Workflow ||
                         e.Type == (int)CredentialType.Chart ||
                         e.Type == (int)CredentialType.DataView ||
                         e.Type == (int)CredentialType.Strategy));
                }
                else
                {
                    await credential.DeleteCredential(e => e.UserId == item.UserId && e.Type == (int)CredentialType.Report);
                }

                // The key is the lowercased sid, the endpoint number and the user id. For example,
                // sid "AB", endpoint 2 and user "u1" give "ab/2/u1".
                var key = $"{sid.ToLower()}/{item.EndPoint}/{item.UserId}";
                await _cache.RemoveAsync(key);

                // Cache removal and detaching happen at once, before SaveAsync, so they stay done
                // even if the save then reports 0 rows.
                userStatics.IdentityDetach(sid, item.EndPoint, item.UserId);
            }

            if (await _monitor.SaveAsync() <= 0)
            {
                return this.ServerError(_localizer.GetString(LoggingEvents.DeleteServerError, CoreString.LoginUser));
            }

            // This is logged only after a successful save. A user id appears once per removed
            // token, so it can repeat.
            _logger.LogInformation($"user {user.Id} kick out users :{string.Join(",", entity.Select(e => e.UserId))}");

            return Ok();
        }

        [NonAction]
        private string GetLoginBucket(string solution, int endpoint)
        {
            // App and Designer append their own endpoint number, while Application, DashBoard,
            // Console and SystemMonitor all append the Console number. Any other endpoint returns
            // the solution unchanged. For example, solution "s" with DashBoard gives "s-" followed
            // by the Console number.
            var bucket = solution;
            switch (endpoint)
            {
                case (int)EndPointType.App:
                    bucket += $"-{endpoint}";
                    break;
                case (int)EndPointType.Designer:
                    bucket += $"-{endpoint}";
                    break;
                case (int)EndPointType.Application:
                case (int)EndPointType.DashBoard:
                case (int)EndPointType.Console:
                case (int)EndPointType.SystemMonitor:
                    bucket += $"-{(int)EndPointType.Console}";
                    break;
            }

            return bucket;
        }

        [NonAction]
        private string GetLoginBucket(int endpoint)
        {
            // Uses the literal "invariant" as the solution part of the bucket.
            return GetLoginBucket("invariant", endpoint);
        }
    }
}
