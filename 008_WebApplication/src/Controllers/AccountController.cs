/*
 * Serves the account HTTP API. It handles password, LDAP, DingTalk, Work WeChat, WeChat and
 * login-provider logins, plus console login, token refresh and logout. Every login except the
 * console one takes the same path: EnsureInitialized points the connection at the solution and
 * starts the identity server, a user row is resolved and checked for being enabled and for
 * designer permission, and CreateTokenRequest builds a password-grant request. After that,
 * EnsureConcurrent claims a licensed session slot, CreateUserProfile loads the user context, and
 * CreateOrUpdateLoginToken stages the endpoint's login-token row. The helpers only stage
 * repository changes, which the action's SaveAsync commits before the old designer client is told
 * to log out. Logout reverses this by deleting credentials and the login token, revoking the
 * access token and releasing the session slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.AspNetCore.OAuth2Introspection;
using IdentityModel.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Renvevio.Exceptions;
using Renvevio.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using WebApplication.Extensions;
using WebApplication.IdentityServer;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Localization;

namespace WebApplication.Controllers
{
    /// <summary>
    /// All routes sit under api/v1/account and answer JSON. Login actions bind form fields into
    /// LoginReqeust, and per-request services are injected into the actions with FromServices
    /// rather than through the constructor.
    /// </summary>
    [ApiController]
    [Route("api/v1/account")]
    [Produces("application/json")]
    public class AccountController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Counts live sessions per solution, endpoint and user. EnsureConcurrent attaches a
        /// session here, and Logout detaches it with the same three keys.
        /// </summary>
        private readonly IUserStatics _userStatics;
        /// <summary>
        /// Supplies the concurrent-session limit for each client endpoint. In WorkbenchLogin it
        /// also checks the licence for a database provider type.
        /// </summary>
        private readonly ILicenseHelper _licenseHelper;
        private readonly IStringLocalizer _localizer;
        private readonly IRepositoryBase _repository;
        /// <summary>
        /// Pushes a logout notice to the user's older client when EnsureConcurrent reports a
        /// relogin.
        /// </summary>
        private readonly INotificationHubProxy _hubProxy;
        /// <summary>
        /// Holds the signed-in user's context. CreateUserProfile loads it, RefreshLogin and Logout
        /// read it, and DetachAsync drops it.
        /// </summary>
        private readonly IUserContextAccessor _userContextAccessor;
        /// <summary>
        /// Issues and revokes OAuth tokens. It is started lazily by EnsureInitialized before the
        /// first login that needs it.
        /// </summary>
        private readonly IIdentityServer _identityServer;

        /// <summary>
        /// account controller constructor
        /// </summary>
        /// <param name="logger">logging</param>
        /// <param name="userStatics">用户统计服务</param>
        /// <param name="licenseHelper">授权码工具类</param>
        /// <param name="stringLocalizer">localizer</param>
        /// <param name="repository">database repository</param> 
        /// <param name="hubProxy">通知服务代理</param>
        /// <param name="userContextAccessor">用户上下文访问器</param> 
        /// <param name="identityServer">已注入的认证服务来访问接口</param>
        public AccountController(
            ILogger<AccountController> logger,
            IUserStatics userStatics,
            ILicenseHelper licenseHelper,
            IStringLocalizer stringLocalizer,
            IRepositoryBase repository,
            INotificationHubProxy hubProxy,
            IUserContextAccessor userContextAccessor,
            IIdentityServer identityServer)
        {
            _logger = logger;
            _userStatics = userStatics;
            _licenseHelper = licenseHelper;
            _localizer = stringLocalizer;
            _repository = repository;
            _hubProxy = hubProxy;
            _userContextAccessor = userContextAccessor;
            _identityServer = identityServer;
        }

        /// <summary>
        /// Password login checks the user's own password here, then asks the identity server for a
        /// token without forwarding that password. Unlike the external logins, a missing or
        /// disabled user and a wrong password are thrown as KnownException tagged with the method
        /// name 'login' rather than returned as a result.
        /// </summary>
        [HttpPost]
        [Route("login")]
        public async Task<IActionResult> PasswordLogin(
            [FromForm] LoginReqeust login,
            [FromServices] ILoginService loginService,
            [FromServices] ICurrentDbConnection connection,
            [FromServices] IPasswordHasher passwordHasher,
            [FromServices] IPasswordValidator passwordValidator)
        {
            // Solution selects the database and UserName the account. A request without either is
            // rejected before any connection or identity server setup happens.
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.UserName))
            {
                return BadRequest();
            }
            // Runs before verification, so Verify receives the password in whatever form
            // ConvertPassword leaves it.
            login.ConvertPassword();
            // Must come before the user query, because it points the connection at the requested
            // solution's database.
            await EnsureInitialized(login, connection);
      
            var method = "login";
            var name = login.UserName;

            // Find Entity By Name
            var expr = LinqExtension.BuildPredicate<UserEntity>("LoginName", "==", name);
            // Only the listed columns are read and tracking is off. Password and LoginName are
            // needed for Verify, and State for the enabled check.
            var entity = await _repository.GetEntityAsync(expr, n => new UserEntity { Id = n.Id, Name = n.Name, LoginName = n.LoginName, Password = n.Password, State = n.State, AccessFailedCount = n.AccessFailedCount, PasswordLastChanged = n.PasswordLastChanged }, false);
            if (entity == null)
            {
                throw new KnownException(_localizer.GetString(LoggingEvents.AccountPasswordError, 2011), method);
            }

            // Check If Account is Enabled
            if (!entity.State)
            {
                throw new KnownException(_localizer.GetString(LoggingEvents.AccountDisabled), method);
            }

            // Verifies Consumer's Password 
             var passwordResult = passwordHasher.Verify(login.Password, entity.Password, entity.LoginName);
             // Verify takes the stored hash and the login name as well as the typed password. Only
             // a Failed result rejects the login; any other result lets it continue.
             if (PasswordVerificationResult.Failed == passwordResult)
             {
                 // The message is formatted with the stored AccessFailedCount; the count itself is
                 // not changed here.
                 throw new KnownException(_localizer.GetString(LoggingEvents.AccountPasswordError, entity.AccessFailedCount), method);
             }

            // Only a client named exactly 'designer' is checked for designer permission. A refusal
            // is returned as 409 rather than thrown, and the message carries the user name.
            if (!await EnsurePermissionPassed(entity, login))
            {
                return Conflict(_localizer.GetRawString(LoggingEvents.AccountNotDesigner, login.UserName));
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            // Here the session slot is claimed before the token is requested; the other logins
            // request the token first. A non-empty message means the licensed limit for this
            // endpoint refused the session.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Conflict(errorMessage);
            }
 
            // The token request identifies the user by id, login name, solution and endpoint.
            // CreateTokenRequest chooses the scope from the client.
            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            // The identity server's error text is passed through as the 409 body.
            if (tokenResponse.IsError)
            {
                return Conflict(tokenResponse.Error);
            }
            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                // Set only when EnsureConcurrent saw another session on the designer endpoint. The
                // notice goes out after SaveAsync, so the new session's rows are already committed
                // when the old client is told to leave.
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }

            // The identity server's token response JSON is wrapped unchanged in a DataResult.
            return Ok(new DataResult(tokenResponse.Json));
        }

        /// <summary>
        /// For LDAP login, the LDAP lookup checks the user name and password and returns an id. The
        /// user is then found through the identity claim of type 'ldap_id' whose value equals that
        /// id. Failures return 409 with a localized message instead of throwing.
        /// </summary>
        [HttpPost]
        [Route("login/ldap")]
        public async Task<IActionResult> LdapLogin(
            [FromForm] LoginReqeust login,
            [FromServices] ILoginService loginService,
            [FromServices] ICurrentDbConnection connection,
            [FromServices] IExternalLoginHandler loginHandler)
        {
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.UserName))
            {
                return BadRequest();
            }
            // ConvertPassword is not called on this route, so the password reaches GetLdapIdAsync
            // as it was received.
            await EnsureInitialized(login, connection);

            // 获取通过接口服务查询获取的Ldap的对应的HrId
            var openId = await loginHandler.GetLdapIdAsync(login.UserName, login.Password);
            // An empty id covers both wrong credentials and a failed lookup; both get the same
            // message.
            if (string.IsNullOrEmpty(openId))
            {
                return Conflict(_localizer.GetRawString(LoggingEvents.FailedToGetOpenId));
            }

            // 根据查询到的HrId 获取其绑定的用户信息
            Expression<Func<IdentityUserClaimEntity, bool>> expr = e => e.ClaimType == "ldap_id" && e.ClaimValue == openId;
            // Only Id and UserId are projected, which is enough to reach the bound user row.
            var claim = await _repository.GetEntityAsync(expr, e => new IdentityUserClaimEntity { Id = e.Id, UserId = e.UserId }, false);
            if (claim == null)
            {
                return Conflict(_localizer.GetRawString(LoggingEvents.LoginBindingMissing));
            }
            // A claim whose user row no longer exists gets the same binding-missing message as
            // having no claim at all.
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == claim.UserId, e => new UserEntity { Id = e.Id, Name = e.Name, LoginName = e.LoginName, Password = e.Password, State = e.State, AccessFailedCount = e.AccessFailedCount, PasswordLastChanged = e.PasswordLastChanged }, true);
            if (entity == null)
            {
                return Conflict(_localizer.GetRawString(LoggingEvents.LoginBindingMissing));
            }
            if (!entity.State)
            {
                return Conflict(_localizer.GetRawString(LoggingEvents.AccountDisabled));
            }
            if (!await EnsurePermissionPassed(entity, login))
            {
                // Unlike in PasswordLogin, this message is not given the user name.
                return Conflict(_localizer.GetRawString(LoggingEvents.AccountNotDesigner));
            }

            // The token is requested before the session slot is claimed, so a failed token request
            // leaves no session attached.
            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Conflict(tokenResponse.Error);
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Conflict(errorMessage);
            }

            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }

            return Ok(new DataResult(tokenResponse.Json));
        }

        /// <summary>
        /// For DingTalk login, Client and the one-time Code from DingTalk replace the user name and
        /// password. Every failure after setup is returned as HTTP 200 with DataResult.Error
        /// carrying open_id, so the caller receives the resolved id even when no user is bound to
        /// it.
        /// </summary>
        [HttpPost]
        [Route("login/dingtalk")]
        public async Task<IActionResult> DingTalkLogin(
            [FromForm] LoginReqeust login,
            [FromServices] ILoginService loginService,
            [FromServices] ICurrentDbConnection connection,
            [FromServices] IExternalLoginHandler loginHandler)
        {
            // Code and Client are both needed by GetOpenIdAsync; UserName is not used on this
            // route.
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.Code) || string.IsNullOrEmpty(login.Client))
            {
                return BadRequest();
            }
            await EnsureInitialized(login, connection);

            // 获取通过接口服务查询获取的钉钉的对应的 边缘用户Id
            var openId = await loginHandler.GetOpenIdAsync(login.Client, login.Code, EndPointType.AppDingDing);
            // Built before the empty check, so a failed lookup reports open_id as null or empty in
            // the error data.
            var errorData = new JObject { { "open_id", openId } };
            if (string.IsNullOrEmpty(openId))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.FailedToGetOpenId), errorData));
            }

            // 根据查询到的钉钉的openId 获取其绑定的用户信息
            Expression<Func<IdentityUserClaimEntity, bool>> expr = e => e.ClaimType == "ding_talk_open_id" && e.ClaimValue == openId;
            // The claim type 'ding_talk_open_id' matches the name GetEndPointClaimType gives
            // EndPointType.AppDingDing.
            var claim = await _repository.GetEntityAsync(expr, e => new IdentityUserClaimEntity { Id = e.Id, UserId = e.UserId }, false);
            if (claim == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == claim.UserId, e => new UserEntity { Id = e.Id, Name = e.Name, LoginName = e.LoginName, Password = e.Password, State = e.State, AccessFailedCount = e.AccessFailedCount, PasswordLastChanged = e.PasswordLastChanged }, true);
            if (entity == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            if (!entity.State)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountDisabled), errorData));
            }
            if (!await EnsurePermissionPassed(entity, login))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountNotDesigner), errorData));
            }

            // As in the other external logins, the token comes first and then the session slot,
            // profile, login token, save and relogin notice, in that order.
            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Ok(DataResult.Error(tokenResponse.Error, errorData));
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // A licence refusal is also returned as 200 with the error text, not as the 409
                // that PasswordLogin uses.
                return Ok(DataResult.Error(errorMessage, errorData));
            }

            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }

            var json = tokenResponse.Json;
            // On success, open_id is added to the token JSON as well, matching what the error data
            // carries.
            json["open_id"] = openId;
            return Ok(new DataResult(json));
        }

        /// <summary>
        /// Work WeChat login follows the same flow as DingTalkLogin. It uses
        /// EndPointType.AppWorkWeiXin for the open id lookup and the claim type
        /// 'work_wechat_open_id' for the binding.
        /// </summary>
        [HttpPost]
        [Route("login/workwechat")]
        public async Task<IActionResult> WorkWeChatLogin(
            [FromForm] LoginReqeust login,
            [FromServices] ILoginService loginService,
            [FromServices] ICurrentDbConnection connection,
            [FromServices] IExternalLoginHandler loginHandler)
        {
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.Code) || string.IsNullOrEmpty(login.Client))
            {
                return BadRequest();
            }
            await EnsureInitialized(login, connection);

            // 获取通过接口服务查询获取的企业微信的对应的 边缘用户Id
            var openId = await loginHandler.GetOpenIdAsync(login.Client, login.Code, EndPointType.AppWorkWeiXin);
            var errorData = new JObject { { "open_id", openId } };
            if (string.IsNullOrEmpty(openId))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.FailedToGetOpenId), errorData));
            }

            // 根据查询到的企业微信的openId 获取其绑定的用户信息
            Expression<Func<IdentityUserClaimEntity, bool>> expr = e => e.ClaimType == "work_wechat_open_id" && e.ClaimValue == openId;
            // The claim query has tracking off, while the user query that follows has it on.
            var claim = await _repository.GetEntityAsync(expr, e => new IdentityUserClaimEntity { Id = e.Id, UserId = e.UserId }, false);
            if (claim == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == claim.UserId, e => new UserEntity { Id = e.Id, Name = e.Name, LoginName = e.LoginName, Password = e.Password, State = e.State, AccessFailedCount = e.AccessFailedCount, PasswordLastChanged = e.PasswordLastChanged }, true);
            if (entity == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            if (!entity.State)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountDisabled), errorData));
            }
            if (!await EnsurePermissionPassed(entity, login))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountNotDesigner), errorData));
            }

            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Ok(DataResult.Error(tokenResponse.Error, errorData));
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Ok(DataResult.Error(errorMessage, errorData));
            }

            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }

            var json = tokenResponse.Json;
            json["open_id"] = openId;
            return Ok(new DataResult(json));
        }

        /// <summary>
        /// WeChat login follows the same flow as DingTalkLogin. It resolves the open id with
        /// EndPointType.AppWeiXin and binds through the claim type 'wechat_open_id'.
        /// </summary>
        [HttpPost]
        [Route("login/wechat")]
        public async Task<IActionResult> WeChatLogin(
            [FromForm] LoginReqeust login,
            [FromServices] ILoginService loginService,
            [FromServices] ICurrentDbConnection connection,
            [FromServices] IExternalLoginHandler loginHandler)
        {
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.Code) || string.IsNullOrEmpty(login.Client))
            {
                return BadRequest();
            }
            await EnsureInitialized(login, connection);

            // 获取微信的OpenId
            var openId = await loginHandler.GetOpenIdAsync(login.Client, login.Code, EndPointType.AppWeiXin);
            var errorData = new JObject { { "open_id", openId } };
            if (string.IsNullOrEmpty(openId))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.FailedToGetOpenId), errorData));
            }
  
            // Only this claim type differs from the other open-id logins;
            // GetUserClaimPredicate(EndPointType.AppWeiXin, openId) describes the same condition.
            Expression<Func<IdentityUserClaimEntity, bool>> expr = e => e.ClaimType == "wechat_open_id" && e.ClaimValue == openId;
            var claim = await _repository.GetEntityAsync(expr, e => new IdentityUserClaimEntity { Id = e.Id, UserId = e.UserId }, false);
            if (claim == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == claim.UserId, e => new UserEntity { Id = e.Id, Name = e.Name, LoginName = e.LoginName, Password = e.Password, State = e.State, AccessFailedCount = e.AccessFailedCount, PasswordLastChanged = e.PasswordLastChanged }, true);
            if (entity == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.LoginBindingMissing), errorData));
            }
            if (!entity.State)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountDisabled), errorData));
            }
            if (!await EnsurePermissionPassed(entity, login))
            {
                return Ok(DataResult.Error(_localizer.GetRawString(LoggingEvents.AccountNotDesigner), errorData));
            }

            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Ok(DataResult.Error(tokenResponse.Error, errorData));
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Ok(DataResult.Error(errorMessage, errorData));
            }

            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }
 
            var json = tokenResponse.Json;
            json["open_id"] = openId;
            return Ok(new DataResult(json));
        }

        /// <summary>
        /// Console login first proves the caller knows the project manager's setup account and
        /// checks the solution's licence. It then checks the same name and password against the
        /// user table before issuing a 'console' token. It loads no user context, writes no login
        /// token and does not save, and the client IP filter runs before the action.
        /// </summary>
        [HttpPost]
        [Route("login/console")]
        [TypeFilter(typeof(WebApplication.Filters.ClientIpCheckFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> WorkbenchLogin(
            [FromForm] LoginReqeust login,
            [FromServices] IProjectManager manager,
            [FromServices] IPasswordHasher passwordHasher)
        {
            // Reads the bearer token from the Authorization header. If the request already carries
            // one, the current user context is detached before this login continues.
            static string getAccessToken(HttpContext context) => TokenRetrieval.FromAuthorizationHeader("Bearer").Invoke(context.Request);
            if (!string.IsNullOrEmpty(getAccessToken(HttpContext)))
            {
                await _userContextAccessor.DetachAsync();
            }
            string method = "loginConsole";
            // The solution the login names (sid, by key or name); its database's licence must hold.
            var selectedProject = manager.FirstOrDefault(p => login.Solution != null
                && (login.Solution.Equals(p.Key, System.StringComparison.InvariantCultureIgnoreCase) || login.Solution.Equals(p.Name, System.StringComparison.InvariantCultureIgnoreCase)));
            // Accept is false when no project matched, or when the project's database provider
            // type has no valid licence. Msg is the licence-missing text and is shown only where
            // Accept is checked.
            var validator = (Accept: selectedProject != null && _licenseHelper.ValidateLicense((DatabaseProviderType)selectedProject.DatabaseType),
                Msg: (string)_localizer.GetString(LoggingEvents.LicenseNotFound));

            // If the login project information exists, Further validates the Name and Project Name, 
            // Otherwise, Recreate a new project to continue
            if (selectedProject != null)
            {
                // The console's account is the setup account kept by the project manager.
                if (!string.IsNullOrEmpty(login.UserName))
                {
                    // The name and password are checked against the project manager's account with
                    // the same hasher, before the licence check. A wrong pair is thrown, not
                    // returned.
                    if (!manager.ValidateAccount(passwordHasher, login.UserName, login.Password))
                    {
                        throw new KnownException(_localizer.GetString(LoggingEvents.AccountPasswordError), method);
                    }

                    // A licence failure is returned as a 200 DataResult message rather than as an
                    // error status.
                    if (!validator.Accept)
                    {
                        return Ok(new DataResult(validator.Msg));
                    }

                }
                else
                {
                    //比较创建项目时带的账号密码
                    return Ok(new DataResult(_localizer.GetString(LoggingEvents.AccountPasswordError)));
                }
            }
            else
            {
                if (!validator.Accept)
                {
                    return Ok(new DataResult(validator.Msg));
                }

                // A new solution needs a database connection, which this login does not carry:
                // solutions are created through IProjectManager.Create by the solution management routes.
                return Ok(new DataResult(_localizer.GetString(LoggingEvents.NotExist, CoreString.Project)));
            }

            // Find Entity By Name
            Expression<Func<UserEntity, bool>> expr = LinqExtension.BuildPredicate<UserEntity>("LoginName", "==", login.UserName);
            // Besides the setup account, the same name must exist in the repository as an enabled
            // user with a matching password. That user's id and login name go into the token.
            var entity = await _repository.GetEntityAsync(expr, e => new UserEntity { Id = e.Id, Name = e.Name, LoginName = e.LoginName, Password = e.Password, State = e.State }, true);
            if (entity == null)
            {
                return Ok(new DataResult(_localizer.GetString(LoggingEvents.AccountPasswordError)));
            }

            // Check If Account is Enabled
            if (!entity.State)
            {
                return Ok(new DataResult(_localizer.GetString(LoggingEvents.AccountDisabled)));
            }

            // Verifies Consumer's Password 
            var result = passwordHasher.Verify(login.Password, entity.Password, entity.LoginName);
            if (PasswordVerificationResult.Failed == result)
            {
                return Ok(new DataResult(_localizer.GetString(LoggingEvents.AccountPasswordError)));
            }

            // The console token is always issued for client 'console' and endpoint 16, whatever
            // the form sent. CreateTokenRequest then picks the 'console' scope.
            login.Client = "console";
            login.EndPoint = 16;

            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Ok(DataResult.Error(tokenResponse.Error));
            }
  
            // Registering the Current Token endpoint access quantity
            var (errorMessage, _) = EnsureConcurrent(login, entity.Id);
            // The slot is claimed after the token is issued and the relogin flag is dropped, so no
            // other console session is notified. A refusal here is a 409, unlike the 200 results
            // above.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Conflict(errorMessage);
            }

            return Ok(new DataResult(tokenResponse.Json));
        }

        /// <summary>
        /// Trades a refresh token for new tokens under the same client, and the caller must already
        /// hold a valid bearer token. For non-console clients the session slot is attached again
        /// and the endpoint's login token is extended by an hour.
        /// </summary>
        [HttpPost]
        [Route("login/refresh")]
        [Authorize(AuthenticationSchemes = "Bearer")]
        [TypeFilter(typeof(WebApplication.Filters.TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(WebApplication.Filters.KnownExceptionFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> RefreshLogin([FromForm] LoginReqeust login)
        {
            // Console refreshes may omit Solution, but every client must send both its client id
            // and the refresh token.
            if ((login.Client != "console" && string.IsNullOrEmpty(login.Solution))
                || string.IsNullOrEmpty(login.RefreshToken)
                || string.IsNullOrEmpty(login.Client)
                )
            {
                return BadRequest();
            }

            // Uses the shared Config.Secret as the client secret, the same as CreateTokenRequest
            // does.
            var tokenRequest = new TokenRequest
            {
                ClientId = login.Client,
                ClientSecret = Config.Secret,
                GrantType = "refresh_token",
            };
            tokenRequest.Parameters["refresh_token"] = login.RefreshToken;
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Conflict(tokenResponse.Error);
            }

            // Registering the Current Token endpoint access quantity
            if (login.Client != "console")
            {
                // The user id comes from the current user context, not from the form, so the form
                // cannot name another user.
                var id = _userContextAccessor.UserContext.Id;
                EnsureConcurrent(login, id);

                // Creates or Update Login Token
                await CreateOrUpdateLoginToken(login, id);

                // Saves and Release login Endpoint Item
                await _repository.SaveAsync();
            }
 
            var json = tokenResponse.Json;
            // The id token is stripped from the refresh response, whereas the login routes return
            // the token JSON as received.
            if (json.ContainsKey("id_token"))
            {
                json.Remove("id_token");
            }
            return Ok(new DataResult(json));
        }

        /// <summary>
        /// Completes a login through a configured login provider. State is a one-time authorization
        /// code stored as a credential hash, and id names the provider. The user's binding claim
        /// uses the provider id as its claim type, and the code's Target decides between the web
        /// and app clients.
        /// </summary>
        [HttpPost]
        [Route("login/{id}")]
        public async Task<IActionResult> LoginFromProvider(int id, [FromForm] LoginReqeust login, [FromServices] ICurrentDbConnection connection, [FromServices] ILoginService loginService)
        {
            // Solution selects the database and State carries the code; both must be present.
            if (string.IsNullOrEmpty(login.Solution) || string.IsNullOrEmpty(login.State))
            {
                return BadRequest(_localizer.GetString(MessageId.ParameterError));
            }
            await EnsureInitialized(login, connection);

            var now = DateTime.UtcNow;
            // The credential type searched for below when matching the authorization code.
            var authorization_code_type = 9;

            // Find the authorization code
            var authorization = await _repository.GetEntityAsync<CredentialEntity>(e => e.Hash == login.State && e.Type == authorization_code_type && e.ExpiredDate > now, tracking: true);
            // A code is matched by hash, type and an expiry later than the current UTC time. An
            // unknown or expired code gives 404.
            if (authorization == null)
            {
                return NotFound(_localizer.GetString(MessageId.LoginSchemeChallengeFailed));
            }

            // Remove the authorization
            _repository.Remove(authorization);

            // Checks whether the login provider exists
            var provder = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id);
            if (provder == null)
            {
                return BadRequest(_localizer.GetString(MessageId.ParameterError));
            }

            // Find the Binding Item
            string claimType = id.ToString();
            // The claim type is the provider id as text; for example, provider 5 looks for
            // ClaimType '5' on the code's user. That claim's value is reported as open_id.
            var bindingClaim = await _repository.GetEntityAsync<IdentityUserClaimEntity>(e => e.UserId == authorization.UserId && e.ClaimType == claimType);
            if (bindingClaim == null)
            {
                return NotFound(_localizer.GetString(MessageId.LoginBindingMissing));
            }

            var openId = bindingClaim.ClaimValue;
            var json = new JObject { { "open_id", openId } };

            // Validate User State
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == authorization.UserId);
            if (entity == null)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(MessageId.LoginProviderUserClaimNotFound), json));
            }
            if (!entity.State)
            {
                return Ok(DataResult.Error(_localizer.GetRawString(MessageId.AccountDisabled), json));
            }

            // Only the Application and App targets are accepted; they set the client to 'web' or
            // 'app' and use the target as the endpoint. Any other target is echoed in the error
            // data.
            switch (authorization.Target)
            {
                case (int)EndPointType.Application:
                    login.Client = "web";
                    login.EndPoint = authorization.Target;
                    break;
                case (int)EndPointType.App:
                    login.Client = "app";
                    login.EndPoint = authorization.Target;
                    break;
                default:
                    json["target"] = authorization.Target;
                    return Ok(DataResult.Error(_localizer.GetRawString(MessageId.ParameterError), json));
            }

            // From here the flow matches the external logins: token first, then session slot,
            // profile, login token, save and relogin notice.
            var tokenRequest = CreateTokenRequest(entity, login);
            var tokenResponse = await _identityServer.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return Ok(DataResult.Error(tokenResponse.Error, json));
            }

            // Registering the Current Token endpoint access quantity
            var (errorMessage, relogin) = EnsureConcurrent(login, entity.Id);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return Ok(DataResult.Error(errorMessage, json));
            }

            // Creates the current user profile
            await CreateUserProfile(loginService, login, entity.Id);

            // Creates or Update Login Token
            await CreateOrUpdateLoginToken(login, entity.Id);

            // Saves and Release login Endpoint Item
            await _repository.SaveAsync();

            // Send Notification of kills old Client
            if (relogin)
            {
                await _hubProxy.SendLogoutNotify(login.Solution, new List<int> { entity.Id });
            }

            var obj = tokenResponse.Json;
            return Ok(new DataResult(obj));
        }

        /// <summary>
        /// 退出账号
        /// 前台应调用 Http 取消令牌接口来退出令牌？
        /// </summary>
        /// <param name="credential">认证仓库Api</param>
        /// <returns></returns>
        [HttpPost]
        [Route("logout")]
        [Authorize(AuthenticationSchemes = "Bearer")]
        [TypeFilter(typeof(WebApplication.Filters.TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(WebApplication.Filters.KnownExceptionFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> Logout([FromServices] ICredentialRepository credential)
        {
            // client_id from the bearer token's claims decides what is cleared. A console session
            // only drops its user context, leaving its token, credentials and session count as
            // they are.
            var client = HttpContext.User.FindFirst(n => n.Type == "client_id")?.Value;
            if ("console".Equals(client))
            {
                await _userContextAccessor.DetachAsync();
                return Ok();
            }
            var profile = _userContextAccessor.UserContext;
           
            Expression<Func<CredentialEntity, bool>> predicate = null;
            // Designer logout deletes the user's credentials of types 1, 3, 4, 6 and 7. Any other
            // client deletes only its report credentials.
            if ("designer".Equals(client, StringComparison.InvariantCultureIgnoreCase))
            {
                predicate = e => e.UserId == profile.Id && (e.Type == 1 || e.Type == 3 || e.Type == 4 || e.Type == 6 || e.Type == 7);

            }
            else
            {
                int quit_token = CredentialType.Report.GetHashCode(); // the web client holds report credentials
                predicate = e => e.UserId == profile.Id && e.Type == quit_token;
            }
         
            // Remove Credentials
            await credential.DeleteCredential(predicate);

            // Remove Login Token
            int.TryParse(HttpContext.User.FindFirst(n => n.Type == "p_eid")?.Value, out var eid);
            // The endpoint comes from the token's p_eid claim. int.TryParse leaves eid at 0 when
            // the claim is missing or not a number, and the same eid keys the session release at
            // the end.
            var loginToken = await _repository.GetEntityAsync<IdentityUserTokenEntity>(e => e.UserId == profile.Id && e.EndPoint == eid, tracking: true);
            if (loginToken != null)
            {
                await _repository.DeleteEntityAsync(loginToken);
            }

            // Add Quit Log
            var log = new LogEntity()
            {
                Operation = _localizer.GetString(CoreString.OpUserLogout),
                Description = (string)HttpContext.Request.Headers[HeaderNames.UserAgent]
            };
            // The log row is staged here and committed, together with the deletions, by the
            // SaveAsync below.
            await _repository.AddSystemLog(log);

            // Whether to Save changes or Not, After release online users,
            //If the service suddenly stops, It would result in a Logon Status Remaining; Conversely, Save it first and then release the web site online users
            await _repository.SaveAsync();

            // Removing the current device Token
            var token = TokenRetrieval.FromAuthorizationHeader("Bearer").Invoke(HttpContext.Request);
            if (!string.IsNullOrEmpty(token))
            {
                // IdentityModel.Client 库中存在一个内置异常 case "invalid_token": return new InvalidTokenError(this.Error);
                var request = new TokenRevocationRequest
                {
                    ClientId = client,
                    ClientSecret = Config.Secret,
                    Token = token,
                    TokenTypeHint = IdentityModel.OidcConstants.TokenTypes.AccessToken
                };
                // Revokes the presented access token under the caller's own client id and the
                // shared secret.
                await _identityServer.RevokeTokenAsync(request);
            }

            await _userContextAccessor.DetachAsync();

            // Releases the slot that EnsureConcurrent attached at login, keyed by solution,
            // endpoint and user id. It runs last, after the save and the revocation.
            _userStatics.IdentityDetach(profile.Solution, eid, profile.Id);
            return Ok();
        }

        /// <summary>
        /// Prepares a login request. It points the current connection at the requested solution and
        /// starts the identity server whenever IsInitialize reports it is not yet running.
        /// </summary>
        private Task EnsureInitialized(LoginReqeust reqeust, ICurrentDbConnection connection)
        {
            // change db connection
            if (connection != null && !string.IsNullOrEmpty(reqeust.Solution))
                connection.Key = reqeust.Solution;

            // The identity server's address is built from this request's scheme and host. Once the
            // server is initialized, later requests just get a completed task.
            if (!_identityServer.IsInitialize())
            {
                var request = HttpContext.Request;
                var uri = $"{request.Scheme}://{request.Host.Value}";
                _logger.LogInformation($"initialize identity server with address {uri}, reqeust identifier {HttpContext.TraceIdentifier}");
                // Returns the initialization task itself, so the caller's await waits for it to
                // finish.
                return _identityServer.TryInitialize(uri, request.IsHttps);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true for every client other than 'designer', which is matched exactly. A
        /// designer login must also pass CheckDesignerPermissionAsync for the user id.
        /// </summary>
        private async Task<bool> EnsurePermissionPassed(UserEntity entity, LoginReqeust login)
        {
            bool designer = login.Client.Equals("designer");
            return !designer || await _repository.CheckDesignerPermissionAsync(entity.Id);
        }

        /// <summary>
        /// Registers the user's session with the session counter. It returns an error message when
        /// the session is refused, plus a flag that asks for the user's older designer client to be
        /// logged out.
        /// </summary>
        private (string, bool) EnsureConcurrent(LoginReqeust login, int uid, bool refresh = false)
        {
            string errorMessage = null;
            // 获取客户端授权数和指定的授权端点并发数
            // 判断是否接纳请求
            int eidCliet = login.GetClientEndPoint();
            // The limit depends on the client endpoint and is handed to IdentityAttach along with
            // the solution and user id.
            var limit = _licenseHelper.GetAccountConcurrent(eidCliet);
            var count = _userStatics.IdentityAttach(login.Solution, eidCliet, uid, limit, refresh);
            // A limit of 0 refuses the session outright whatever IdentityAttach returned, and a
            // negative count also counts as a refusal. For example, limit 3 with count -1 gives
            // the message, while limit 3 with count 2 gives none.
            if (limit == 0 || count < 0)
            {
                errorMessage = _localizer.GetRawString(LoggingEvents.AccountConcurrentReachedLimit);
            }

            // For example, count 1 on the designer endpoint gives relogin true, and count 1 on any
            // other endpoint gives false. Callers check the message first, so a refused session
            // never sends the notice.
            bool relogin = count > 0 && eidCliet == (int)EndPointType.Designer;
            return (errorMessage, relogin);
        }

        /// <summary>
        /// Builds a password-grant request for a user who is already verified. The user's own
        /// password is never put in it: the password parameter is a fixed literal, and the user is
        /// identified by uid, sid and eid.
        /// </summary>
        private TokenRequest CreateTokenRequest(UserEntity entity, LoginReqeust login)
        {
            var tokenRequest = new TokenRequest
            {
                ClientId = login.Client,
                ClientSecret = Config.Secret,
                GrantType = "password"
            };
            tokenRequest.Parameters["username"] = entity.LoginName;
            tokenRequest.Parameters["password"] = "_0_MISSING_0_";
            tokenRequest.Parameters["uid"] = entity.Id.ToString();
            tokenRequest.Parameters["sid"] = login.Solution;
            tokenRequest.Parameters["eid"] = login.EndPoint.ToString();

            // Create Scope
            string scope = null;
            if (login.Client == "console")
            {
                scope = "console";
            }
            else
            {
                scope = ("designer" == login.Client) ? "designer" : "non-designer";
            }
            // The scope is the client scope plus offline_access and openid. For example, client
            // 'designer' gives 'designer offline_access openid', and client 'web' gives
            // 'non-designer offline_access openid'.
            tokenRequest.Parameters["scope"] = string.Join(' ', scope, "offline_access", "openid");
            return tokenRequest;
        }

        /// <summary>
        /// Loads the user's profile, stamps it with the solution and remote IP, and stores it as
        /// the user context. It also stages a login log entry; a payload that is not a UserContext
        /// does nothing.
        /// </summary>
        private async Task CreateUserProfile(ILoginService loginService, LoginReqeust login, int uid)
        {
            var payload = await loginService.GetProfileAsync(uid);
            if (payload is UserContext profile)
            {
                profile.Solution = login.Solution;
                profile.Ip = HttpContext.Connection.RemoteIpAddress.ToString();

                // For example, solution 'Demo', endpoint 2 and user 7 give the key 'demo/2/7'. The
                // solution is lower-cased, so logins with different casing share one key.
                var tokenKey = $"{profile.Solution.ToLower()}/{login.GetClientEndPoint()}/{profile.Id}";
                await _userContextAccessor.LoadingAsync(tokenKey, profile);

                var log = new LogEntity()
                {
                    Operation = _localizer.GetString(CoreString.OpUserLogin)
                };
                // Only staged here; the caller's SaveAsync writes it.
                await _repository.AddSystemLog(log, profile);
            }
        }

        /// <summary>
        /// Keeps one tracked login-token row per user and endpoint, valid for an hour from this
        /// call and stamped with the caller's IP, while the stored Value stays empty. Nothing is
        /// written until the caller's SaveAsync.
        /// </summary>
        private async Task CreateOrUpdateLoginToken(LoginReqeust login, int uid)
        {
            var now = DateTime.Now;
            var endpoint = login.GetClientEndPoint();
            var loginToken = await _repository.GetEntityAsync<IdentityUserTokenEntity>(e => e.UserId == uid && e.EndPoint == endpoint, tracking: true);
            if (loginToken == null)
            {
                loginToken = new IdentityUserTokenEntity
                {
                    CreateDate = now,
                    ExpireDate = now.AddHours(1),
                    EndPoint = endpoint,
                    UserId = uid,
                    LoginProvider = "local",
                    Name = IdentityModel.OidcConstants.TokenTypes.AccessToken,
                    Value = string.Empty,
                    RemoteIp = HttpContext.Connection.RemoteIpAddress.ToString()
                };
                // A new row starts with CreateDate and ExpireDate one hour apart.
                await _repository.AddEntityAsync(loginToken);
            }
            else
            {
                // CreateDate restarts only when the old row had already expired. For example, a
                // row due to expire at 10:30 and renewed at 10:00 keeps its CreateDate and gets
                // ExpireDate 11:00. A row that expired at 9:00 and is renewed at 10:00 also gets
                // CreateDate 10:00.
                if (loginToken.ExpireDate < now)
                {
                    loginToken.CreateDate = now;
                }
                loginToken.ExpireDate = now.AddHours(1);
                loginToken.LoginProvider = "local";
                loginToken.Name = IdentityModel.OidcConstants.TokenTypes.AccessToken;
                loginToken.Value = string.Empty;
                loginToken.RemoteIp = HttpContext.Connection.RemoteIpAddress.ToString();
            }
        }

        /// <summary>
        /// Builds the claim lookup for an external id. It returns null when the endpoint type has
        /// no claim name, so a caller must check the result before querying.
        /// </summary>
        private static Expression<Func<IdentityUserClaimEntity, bool>> GetUserClaimPredicate(EndPointType type, string value)
        {
            Expression<Func<IdentityUserClaimEntity, bool>> predicate = null;
            var claimName = GetEndPointClaimType(type);
            if (claimName != null)
            {
                // claimName and value are captured in the expression, so it can be passed to the
                // repository like the inline predicates in the login actions.
                predicate = e => e.ClaimType == claimName && e.ClaimValue == value;
            }
            return predicate;
        }

        /// <summary>
        /// Maps the four external endpoint types to the claim types that the login actions search
        /// for; every other type gives null.
        /// </summary>
        private static string GetEndPointClaimType(EndPointType type)
        {
            string name = null;
            switch (type)
            {
                case EndPointType.AppWeiXin:
                    name = "wechat_open_id";
                    break;
                case EndPointType.AppWorkWeiXin:
                    name = "work_wechat_open_id";
                    break;
                case EndPointType.AppDingDing:
                    name = "ding_talk_open_id";
                    break;
                case EndPointType.Ldap:
                    name = "ldap_id";
                    break;
                default:
                    break;
            }
            return name;
        }
    }
}
