/*
 * Issues and revokes per-user credentials on a target, which ControlController checks before
 * changes. Creation parses the type name, looks for an unexpired credential of the same target and
 * type, and refuses with the holder's name if another user has it. The caller's own old credential
 * is removed only for positive targets, and the repository then returns the new credential's id
 * string. Deletion needs a GUID-formatted id and is scoped to the caller's user id.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using Microsoft.AspNetCore.Mvc.Filters;
using Renvevio.DomainModels;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    [Route("api/v1/credentials")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class CredentialController : Controller
    {
        private readonly ILogger _logger;
        private readonly ICredentialRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;

        public CredentialController(ILogger<CredentialController> logger, ICredentialRepository repository, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }

        [HttpPost]
        public async Task<IActionResult> CreateCredential([FromBody] CredentialResource resource)
        {
            if ( resource == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // Numeric strings are rejected because Enum.TryParse also accepts numbers, so "5"
            // would otherwise parse even if no member has that value; names are matched
            // case-insensitively.
            if (long.TryParse(resource.Type, out var _) || !Enum.TryParse(resource.Type, true, out CredentialType type))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var target = resource.Target;
            var utcNow = DateTime.UtcNow;
            var userContext = ((UserPrincipal)HttpContext.User).Profile;
            var typeValue = (int)type;
            // The lookup is skipped only when target is 0 and the type is Admin; that request goes
            // straight to Add.
            if (target != 0 || type != CredentialType.Admin)
            {
                Expression<Func<CredentialEntity, bool>> expression = e => e.Target == target && e.Type == typeValue && e.ExpiredDate > utcNow;
                var entity = await _repository.Get(expression);
                if (entity != null && entity.UserId != userContext.Id)
                {
                    var uname = await _repository.GetCredentialUser(entity);
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.LockConflict, uname));
                }

                // For target 0 or below, the caller's existing credential is left in place and a
                // new one is added beside it.
                if (entity != null && target > 0)
                {
                    await _repository.Delete(entity);
                }
            }

            // A null or empty id from Add is reported as a credential conflict.
            var Id = await _repository.Add(userContext.Id, target, type);
            if (string.IsNullOrEmpty(Id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CredentialConflict));
            }

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Credential));
            }

            return Ok(Id);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCredential(string id)
        {
            // The id must parse as a GUID; the delete is limited to the caller's own user id, and
            // 200 is returned whatever SaveAsync reports.
            if (! Guid.TryParse(id, out var _) )
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var userContext = ((UserPrincipal)HttpContext.User).Profile;
            await _repository.DeleteCredential(userContext.Id, id);
            await _repository.SaveAsync();

            return Ok();
        }
    }
}
