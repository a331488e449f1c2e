/*
 * Runs external single sign-on for one project, in two requests. The web or app route checks the
 * project and the login scheme, passes the project to `connection.Inject`, and starts an
 * authentication challenge whose properties record which client started the login (web 1 or app
 * 4). The provider returns to the callback route, which repeats the checks and handles the
 * provider response. It then reads the target back from the ticket and finds the local user
 * through a claim keyed by the provider id, registering a new user when the provider allows it.
 * Finally it stores a five-minute login-state credential, saves, and redirects to the client's SSO
 * page with `sid`, `lid` and `state` query values. Both requests put a `JObject` holding
 * `CallbackPath` into `HttpContext.Items["options"]` before calling the authentication service.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.WebUtilities;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using WebApplication.Filters;
using System;
using Newtonsoft.Json.Linq;
using Renvevio.Localization;
using Renvevio.Logging;

namespace WebApplication.Controllers
{
    /// <summary>
    /// The project key is the first route segment of every action here. Anonymous access is allowed
    /// because callers are not signed in yet.
    /// </summary>
    [Route("{project}")]
    [ApiController]
    [AllowAnonymous]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class RouteProjectController : Controller
    {
        /// <summary>
        /// Key under which the target is stored in the challenge properties. `CallBack` reads the
        /// same key back from the ticket, so both sides must use it unchanged.
        /// </summary>
        private const string LoginTarget = "eid";
        /// <summary>
        /// `CallBack` accepts only these two target values, and each one picks a different redirect
        /// page.
        /// </summary>
        private const int WebTarget = 1;
        private const int AppTarget = 4;

        private readonly ILogger _logger;
        private readonly IStringLocalizer _localizer;
        private readonly IProjectManager _projects;
        private readonly IExtAuthenticationService _authenticationService;

        public RouteProjectController(ILogger<RouteProjectController> logger,
                                      IStringLocalizer localizer,
                                      IProjectManager projects,
                                      IExtAuthenticationService authenticationService)
        {
            _logger = logger;
            _localizer = localizer;
            _projects = projects;
            _authenticationService = authenticationService;
        }

        [HttpGet]
        [Route("web/{scheme}")]
        public Task<IActionResult> RouteWeb(string project, string scheme,
                                            [FromServices] ICurrentDbConnection connection,
                                            [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            return RouteToTarget(project, scheme, WebTarget, connection, schemeProvider);
        }

        [HttpGet]
        [Route("app/{scheme}")]
        public Task<IActionResult> RouteApp(string project, string scheme,
                                            [FromServices] ICurrentDbConnection connection,
                                            [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            return RouteToTarget(project, scheme, AppTarget, connection, schemeProvider);
        }

        /// <summary>
        /// Checks run in a fixed order, and each failure returns its own status: blank route values
        /// give 400, an unknown project 404, an inactive project 409, and a missing or unavailable
        /// scheme 409.
        /// </summary>
        private async Task<IActionResult> RouteToTarget(string project, string scheme, int target,
                                                        ICurrentDbConnection connection,
                                                        IExtAuthenticationSchemeProvider schemeProvider)
        {
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(scheme)) {
                return BadRequest(_localizer.GetString(MessageId.ParameterError));
            }

            // The key match ignores case, so "Acme" and "acme" find the same project. If keys
            // repeat, the first match wins.
            var spaceProject = _projects.FirstOrDefault(e => project.Equals(e.Key, StringComparison.OrdinalIgnoreCase));
            if (spaceProject == null) {
                var message = _localizer.GetString(MessageId.NotExist, MessageId.Project);
                return NotFound(message);
            }
            if (spaceProject.Control.State != (int)ProjectState.Active) {
                return Conflict(_localizer.GetString(MessageId.ProjectNotActive));
            }

            // The project is injected before the scheme lookup and the challenge, and `CallBack`
            // keeps the same order.
            connection.Inject(spaceProject);
            // The check fails when the lookup returns null or a value that is not an
            // `ExtAuthenticationScheme`, as well as when `Available()` is false.
            if (!(await schemeProvider.GetSchemeAsync(project, scheme) is ExtAuthenticationScheme authScheme)
                || !authScheme.Available()) {
                return Conflict(_localizer.GetString(MessageId.LoginSchemeNotFoundOrUnavaliable, scheme));
            }

            // Points the provider back at `CallBack` with the same project and scheme, for example
            // `/acme/callback/github` under the app's path base.
            string callback = Url.Action(nameof(CallBack), new { project, scheme });

            // The target travels as a string, "1" or "4", inside the properties that come back on
            // the ticket in `CallBack`.
            var properties = new AuthenticationProperties {
                RedirectUri = callback,
                Items = { { LoginTarget, target.ToString() } }
            };

            // Stored per request under "options". `CallBack` builds the identical object before
            // handling the provider response.
            var options = new JObject {
                { "CallbackPath", callback }
            };
            HttpContext.Items["options"] = options;

            try {
                // The challenge writes to the current response. An exception is logged and turned
                // into a 500 with a localized message.
                await _authenticationService.ChallengeAsync(HttpContext, schemeProvider.SchemeName(authScheme), properties);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Login scheme {scheme} challenge error on project {project}", scheme, project);
                return StatusCode(StatusCodes.Status500InternalServerError, _localizer.GetString(MessageId.LoginSchemeChallengeError, scheme));
            }

            // A successful challenge is expected to leave a 302 on the response. Any other status
            // is logged and reported as 409.
            if (HttpContext.Response.StatusCode != StatusCodes.Status302Found) {
                _logger.LogInformation("Login scheme {scheme} challenge failed on project {project}, return statuscode {code}", scheme, project, HttpContext.Response.StatusCode);
                return Conflict(_localizer.GetString(MessageId.LoginSchemeChallengeFailed, scheme));
            }

            // A status-code result only sets the status, so the headers already written by the
            // challenge stay on the response.
            return StatusCode(StatusCodes.Status302Found);
        }

        [HttpGet]
        [Route("callback/{scheme}")]
        public async Task<IActionResult> CallBack(string project, string scheme,
                                                  [FromServices] ICurrentDbConnection connection,
                                                  [FromServices] IUserRepository repository,
                                                  [FromServices] ICredentialRepository credential,
                                                  [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            // The callback arrives as a separate request, so the route values and project are
            // checked again here, this time with logging.
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(scheme)) {
                _logger.LogInformation("Parameter Error: {project}, {scheme}", project, scheme);
                return BadRequest(_localizer.GetString(MessageId.ParameterError));
            }

            var spaceProject = _projects.FirstOrDefault(e => project.Equals(e.Key, StringComparison.OrdinalIgnoreCase));
            if (spaceProject == null) {
                _logger.LogInformation("Login project {project} not found", project);
                var message = _localizer.GetString(MessageId.NotExist, MessageId.Project);
                return NotFound(message);
            }
            if (spaceProject.Control.State != (int)ProjectState.Active) {
                _logger.LogInformation("Login project {project} is not active", project);
                return Conflict(_localizer.GetString(MessageId.ProjectNotActive));
            }

            // The project is injected again before the scheme lookup, matching the order in
            // `RouteToTarget`.
            connection.Inject(spaceProject);
            if (!(await schemeProvider.GetSchemeAsync(project, scheme) is ExtAuthenticationScheme authScheme)
                || !authScheme.Available()) {
                _logger.LogInformation("Login scheme {scheme} is null or not available", scheme);
                return Conflict(_localizer.GetString(MessageId.LoginSchemeNotFoundOrUnavaliable, scheme));
            }

            try {
                string callback = Url.Action(nameof(CallBack), new { project, scheme });
                var options = new JObject {
                    { "CallbackPath", callback }
                };
                HttpContext.Items["options"] = options;

                // Processes the provider response for this project and scheme. On failure, the
                // `Failure` exception is logged and the request gets 409.
                var result = await _authenticationService.HandleRequestAsync(HttpContext, project, scheme);
                if (!result.Succeeded) {
                    _logger.LogInformation(result.Failure, "Login scheme {scheme} handle callback request not succeeded", scheme);
                    return Conflict(_localizer.GetString(MessageId.LoginSchemeChallengeFailed));
                }

                // `target` starts at -1 so the log shows -1 when the item is missing. If parsing
                // fails, `TryParse` sets it to 0. A parsed "2" is also rejected, because only 1
                // and 4 pass.
                int target = -1;
                var ticket = result.Ticket;
                if (!ticket.Properties.Items.TryGetValue(LoginTarget, out string value) || !int.TryParse(value, out target) || (target != WebTarget && target != AppTarget)) {
                    _logger.LogInformation("Login target parameter not found from authenticatoin ticket or value {target} is invalid.", target);
                    return BadRequest(_localizer.GetString(MessageId.ParameterError));
                }

                // The name identifier is the external account id. Without it no local claim can be
                // matched, so the request gets 400.
                var nameIdentifier = ticket.Principal.FindFirst(ClaimTypes.NameIdentifier);
                if (string.IsNullOrEmpty(nameIdentifier?.Value)) {
                    _logger.LogInformation("Claim NameIdentifier's value is null or empty");
                    return BadRequest(_localizer.GetString(MessageId.ParameterError));
                }

                // The provider row is found by matching `IdentityName` to the scheme route value.
                // Its id, written as text, becomes the claim type; for example, provider 7 gives
                // ClaimType "7" and ClaimValue is the external id.
                var provider = await repository.GetEntityAsync<LoginProviderEntity>(e => e.IdentityName == scheme);
                if (provider == null) {
                    _logger.LogInformation("Login provider {identityName} not found", scheme);
                    return NotFound(_localizer.GetString(MessageId.NotExist, MessageId.LoginProvider));
                }

                string claimType = provider.Id.ToString();
                string claimValue = nameIdentifier.Value;

                // If a claim row exists but its user is not found, `user` stays null and the login
                // is handled as a new registration.
                var claimEntity = await repository.GetEntityAsync<IdentityUserClaimEntity>(e => e.ClaimType == claimType && e.ClaimValue == claimValue);
                UserEntity user = null;
                if (claimEntity != null) {
                    user = await repository.GetEntityAsync<UserEntity>(e => e.Id == claimEntity.UserId);
                }

                // A new user needs `Registration` on the provider. An existing user needs `State`
                // true, or the request gets 409 before anything is written.
                if (user == null) {
                    if (!provider.Registration) {
                        _logger.LogInformation("Login provider {scheme} registration disable", scheme);
                        return Conflict(_localizer.GetString(MessageId.LoginProviderRegistrationDisable, provider?.IdentityName));
                    }
                }
                else if (!user.State) {
                    return Conflict(_localizer.GetString(MessageId.AccountDisabled));
                }

                if (user == null) {
                    //auth registration
                    var name = ticket.Principal.FindFirst(ClaimTypes.Name);
                    var mail = ticket.Principal.FindFirst(ClaimTypes.Email);
                    var phone = ticket.Principal.FindFirst(ClaimTypes.MobilePhone);
                    // The login name prefers email, then name, then the external id. The display
                    // name prefers name, then email. With no email and name "Ann", both fields
                    // become "Ann".
                    user = new UserEntity {
                        Id = 0,
                        LoginName = mail?.Value ?? name?.Value ?? claimValue,
                        Name = name?.Value ?? mail?.Value ?? claimValue,
                        Email = mail?.Value,
                        Mobile = phone?.Value,
                        State = true,
                        Source = provider.Id,
                        CreateUser = 2,
                        CreateDate = DateTime.Now,
                    };

                    // If the login name is already taken, the request gets 409 and no user or
                    // claim is added.
                    if (await repository.CheckConflictAsync<UserEntity>(e => e.LoginName == user.LoginName)) {
                        return Conflict(_localizer.GetString(MessageId.NameExist, MessageId.LoginProvider));
                    }

                    await repository.RegisterUser(user, provider);
                    // Links the external id to the user. It reads `user.Id` after `RegisterUser`
                    // has run.
                    var userClaim = new IdentityUserClaimEntity {
                        Id = 0,
                        ClaimType = claimType,
                        ClaimValue = claimValue,
                        UserId = user.Id,
                    };
                    var claimGenerator = repository.CreateGenerator<IdentityUserClaimEntity>(1);
                    // The claim id comes from the repository's generator instead of the database.
                    userClaim.Id = await claimGenerator.NextAsync();
                    await repository.AddEntityAsync(userClaim);
                }

                // Creates a login-state credential for the user and target that lasts five
                // minutes. Its `Hash` is sent to the client as `state`.
                var authorization = await credential.Add(user.Id, target, CredentialType.LoginState, string.Empty, TimeSpan.FromMinutes(5));

                // A single save follows every addition. A result below 1 means nothing was
                // written, so no redirect is issued.
                if (await repository.SaveAsync() < 1) {
                    _logger.LogError("Saving login scheme {scheme} sso data error", scheme);
                    return StatusCode(StatusCodes.Status500InternalServerError, _localizer.GetString(MessageId.LoginSchemeChallengeFailed));
                }

                var parameters = new Dictionary<string, string> {
                    { "sid", connection.Key },
                    { "lid", provider.Id.ToString() },
                    { "state", authorization.Hash}
                };

                // The target has already been checked to be 1 or 4, so the switch below always
                // replaces this path-base value.
                string basePath = HttpContext.Request.PathBase;
                string baseUri = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host.ToString()}";

                switch (target) {
                    case WebTarget:
                        basePath = "/index.html#/SSO";
                        break;
                    case AppTarget:
                        basePath = "/app/index.html#/SSO";
                        break;
                }
                string clientUrl = QueryHelpers.AddQueryString(string.Empty, parameters);
                string fullUrl = $"{baseUri}{basePath}{clientUrl}";

                return Redirect(fullUrl);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Login scheme {scheme} callback internal error", scheme);
                return StatusCode(StatusCodes.Status500InternalServerError, _localizer.GetString(MessageId.LoginSchemeChallengeFailed));
            }
        }
    }
}
