/*
 * Provides the HTTP API for login provider records: list, create, read, update, toggle state,
 * delete, and report the routes a provider is reached through. Write actions first change the
 * database through the repository. Only after SaveAsync reports success do they mirror the change
 * onto the in-memory authentication schemes held by IExtAuthenticationSchemeProvider, looked up by
 * the current connection key and the provider's IdentityName. Provider options travel as a JObject
 * in the resource, are stored as BSON in OptionValue, and are decoded again on read. A provider
 * can be enabled only while its IdentityName is non-empty. Native account rows cannot be created
 * or deleted here.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Localization;
using Renvevio.Resources;
using Renvevio.Request;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using AuthNS = Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Reflection;

namespace WebApplication.Controllers
{
    /// <summary>
    /// All actions require a Bearer token and pass through the token and known-exception filters
    /// declared on the class. Each action also adds the designer filter.
    /// </summary>
    [ApiController]
    [Route("api/v1/LoginProviders")]
    [Produces("application/json")]
    [AuthNS.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class LoginProvidersController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Shared by every action. Entities fetched through it are changed in place and then
        /// persisted by SaveAsync, with no separate update call.
        /// </summary>
        private readonly IConfigurationRepository _repository;

        public LoginProvidersController(
         ILogger<LoginProvidersController> logger,
         IMapper mapper,
         IStringLocalizer stringLocalizer,
         IConfigurationRepository repository)
        {
            _logger = logger;
            _mapper = mapper;
            _repository = repository;
            _localizer = stringLocalizer;
        }

        /// <summary>
        /// 获取登录方式列表
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> Index([FromQuery] PagingRequestBase request)
        {
            // The paged query result feeds both the pagination headers and the mapped body, so
            // both describe the same page.
            var result = await _repository.GetLoginProviderEntityListAsync(request);
            Response.Headers.AddXPagination(result);

            var dt = _mapper.Map<System.Collections.Generic.IList<LoginProviderResource>>(result);
            return Ok(dt);
        }

        /// <summary>
        /// 创建登录方式
        /// </summary>
        [HttpPost]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> Create([FromBody] LoginProviderResource resource, [FromServices] ICurrentDbConnection connection, [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            // The raw int type from the request is checked before mapping, so a native account
            // provider can never be created through this endpoint.
            if (resource.Type == (int)LoginProviderType.NativeAccount)
            {
                return BadRequest(_localizer.GetString(MessageId.InvalidOperation));
            }

            var entity = _mapper.Map<LoginProviderEntity>(resource);

            // An empty IdentityName skips the uniqueness check. Such a provider is stored disabled
            // and gets no scheme.
            if(!string.IsNullOrEmpty(entity.IdentityName))
            {
            // CheckConflictAsync reports whether any row matches the predicate. Here a match means
            // the identity is already taken; below, the same call is negated to test that a
            // department or role exists.
            if (await _repository.CheckConflictAsync<LoginProviderEntity>(e => e.IdentityName == entity.IdentityName))
            {
                return Conflict(_localizer.GetString(MessageId.NameConflict, MessageId.LoginProviderIdentity));
            }
            }

            // Self-registration needs a real department and role, because newly registered users
            // are assigned to them.
            if (entity.Registration)
            {
                if (!await _repository.CheckConflictAsync<DepartmentEntity>(e => e.Id == entity.DeptId))
                {
                    return Conflict(_localizer.GetString(MessageId.NotExist, MessageId.Department));
                }
                if (!await _repository.CheckConflictAsync<RoleEntity>(e => e.Id == entity.RoleId))
                {
                    return Conflict(_localizer.GetString(MessageId.NotExist, MessageId.Role));
                }
            }

            // Only OpenIdConnect and OAuth2 providers may appear more than once. Any other type is
            // refused if a row of that type already exists.
            if (entity.Type != LoginProviderType.OpenIdConnect && entity.Type != LoginProviderType.OAuth2)
            {
                if (await _repository.CheckConflictAsync<LoginProviderEntity>(e => e.Type == entity.Type))
                {
                    return Conflict(_localizer.GetString(MessageId.LoginProviderTypeCountLimited));
                }
            }

            // The option object is kept in opt so the same JObject that is serialized to BSON is
            // also handed to the new scheme below.
            var opt = entity.Option;
            // For example, IdentityName "" gives State false; a non-empty identity gives State
            // true.
            entity.State = !string.IsNullOrEmpty(entity.IdentityName);
            entity.OptionValue = opt.ToBson();
            await _repository.AddLoginProviderEntityAsync(entity);

            // SaveAsync returns the number of written rows; zero means nothing was stored, so no
            // scheme is registered.
            if (await _repository.SaveAsync() < 1)
            {
                var msg = _localizer.GetString(MessageId.AddServerError, MessageId.User);
                return StatusCode(StatusCodes.Status500InternalServerError, msg);
            }

            // The scheme is added only after the row is saved, keyed by the connection key and the
            // identity name.
            if (!string.IsNullOrEmpty(entity.IdentityName))
            {
                var scheme = ExtAuthenticationScheme.Create(connection.Key, entity.IdentityName, entity.Name, entity.Type);
                scheme.Config = opt;
                scheme.Enable = entity.State;
                scheme.Deleted = false;
                schemeProvider.TryAddScheme(scheme);
            }

            _logger.LogInformation("Add login provider: {id}, {name}, {identity} {type}", entity.Id, entity.Name, entity.IdentityName, entity.Type);
            return Ok();
        }

        /// <summary>
        /// 读取登录方式
        /// </summary>
        [HttpGet("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> GetLoginProvider(int id)
        {
            var entity = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                var msg = _localizer.GetString(MessageId.NotExist, MessageId.User);
                return NotFound(msg);
            }
            // The stored BSON is decoded back into the Option object. A null value, or one that is
            // not a JSON object, leaves Option null.
            entity.Option = entity.OptionValue?.BsonToJToken() as JObject;

            // The projection loads only Id and Name. A missing department leaves DeptName null,
            // and the role lookup below works the same way.
            var dept = await _repository.GetEntityAsync<DepartmentEntity>(e => e.Id == entity.DeptId, e => new DepartmentEntity { Id = e.Id, Name = e.Name });
            entity.DeptName = dept?.Name;

            var role = await _repository.GetEntityAsync<RoleEntity>(e => e.Id == entity.RoleId, e => new RoleEntity { Id = e.Id, Name = e.Name });
            entity.RoleName = role?.Name;

            var ret = _mapper.Map<LoginProviderResource>(entity);
            return Ok(ret);
        }

        /// <summary>
        /// 更新登录方式
        /// </summary>
        [HttpPut("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateLoginProvider(int id, [FromBody] LoginProviderResource resource, [FromServices] ICurrentDbConnection connection, [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            var entity = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                var msg = _localizer.GetString(MessageId.NotExist, MessageId.User);
                return NotFound(msg);
            }
            // The scheme is looked up with the identity name from before the mapping overwrites
            // it, so a renamed provider can still find and retire its old scheme.
            var scheme = await schemeProvider.GetSchemeAsync(connection.Key, entity.IdentityName);

            // Forcing the route id into the resource keeps the mapping from changing the entity's
            // key.
            resource.Id = entity.Id;
            var oldIdentityName = entity.IdentityName;
            _mapper.Map(resource, entity);

            // The uniqueness check runs only when the identity actually changed, and it excludes
            // this row itself.
            if (!string.IsNullOrEmpty(entity.IdentityName) && entity.IdentityName != oldIdentityName)
            {
                if (await _repository.CheckConflictAsync<LoginProviderEntity>(e => e.Id != entity.Id && e.IdentityName == entity.IdentityName))
                {
                    return Conflict(_localizer.GetString(MessageId.NameConflict, MessageId.LoginProviderIdentity));
                }
            }

            if (entity.Registration)
            {
                if (!await _repository.CheckConflictAsync<DepartmentEntity>(e => e.Id == entity.DeptId))
                {
                    return Conflict(_localizer.GetString(MessageId.NotExist, MessageId.Department));
                }
                if (!await _repository.CheckConflictAsync<RoleEntity>(e => e.Id == entity.RoleId))
                {
                    return Conflict(_localizer.GetString(MessageId.NotExist, MessageId.Role));
                }
            }

            // A missing option becomes an empty object, so OptionValue is always rewritten on
            // update.
            var opt = resource.Option ?? new JObject();
            entity.OptionValue = opt.ToBson();
            // A provider whose identity was cleared cannot stay enabled.
            if (entity.State && string.IsNullOrEmpty(entity.IdentityName))
            {
                entity.State = false;
            }

            if (await _repository.SaveAsync() < 1)
            {
                var msg = _localizer.GetString(MessageId.UpdateServerError, MessageId.User);
                return StatusCode(StatusCodes.Status500InternalServerError, msg);
            }

            // A native account has no scheme; its registration flag is instead stored as an
            // annotation on the current connection.
            if (entity.Type == LoginProviderType.NativeAccount)
            {
                connection.SetAnnotation("register", entity.Registration);
            }
            else
            {
                // A new scheme may be added when none existed. If a scheme exists but is not an
                // ExtAuthenticationScheme, nothing is changed.
                var canAdd = scheme == null;
                if (scheme is ExtAuthenticationScheme extscheme)
                {
                    // After a rename, for example from "a" to "b", the scheme for "a" is disabled
                    // and marked deleted, and a new scheme for "b" is added below.
                    if (extscheme.Name != entity.IdentityName)
                    {
                        extscheme.Enable = false;
                        extscheme.Deleted = true;
                        canAdd = true;
                    }
                    else
                    {
                        // The semaphore makes Config, Option and Enable change together on the
                        // live scheme. Option is cleared along with the new Config.
                        await extscheme.Semaphore.WaitAsync();
                        extscheme.Config = opt;
                        extscheme.Option = null;
                        extscheme.Enable = entity.State;
                        extscheme.Semaphore.Release();
                    }
                }
                // A new scheme needs a non-empty identity; clearing the identity therefore only
                // retires the old scheme.
                if (canAdd && !string.IsNullOrEmpty(entity.IdentityName))
                {
                    var newscheme = ExtAuthenticationScheme.Create(connection.Key, entity.IdentityName, entity.Name, entity.Type);
                    newscheme.Config = opt;
                    newscheme.Enable = entity.State;
                    newscheme.Deleted = false;
                    schemeProvider.TryAddScheme(newscheme);
                }
            }

            _logger.LogInformation("update login provider: {id}, {name}, {identity} {type}, {state}", entity.Id, entity.Name, entity.IdentityName, entity.Type, entity.State);
            return Ok();
        }

        /// <summary>
        /// 更新登录方式状态
        /// </summary>
        [HttpPut("{id}/state")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> UpdateLoginProviderState(int id, [FromQuery] int state, [FromServices] ICurrentDbConnection connection, [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            var entity = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                var msg = _localizer.GetString(MessageId.NotExist, MessageId.User);
                return NotFound(msg);
            }

            // Enabling a disabled provider that has no identity is refused. Disabling is always
            // allowed.
            if (!entity.State && state > 0 && string.IsNullOrEmpty(entity.IdentityName))
            {
                var msg = _localizer.GetString(MessageId.EmptyConflict, MessageId.LoginProviderIdentity);
                return Conflict(msg);
            }

            // Any non-zero state enables the provider, for example state=2 gives true.
            entity.State = state != 0;

            if (await _repository.SaveAsync() < 0)
            {
                var msg = _localizer.GetString(MessageId.UpdateServerError, MessageId.User);
                return StatusCode(StatusCodes.Status500InternalServerError, msg);
            }

            // The live scheme follows the stored state so enabling or disabling takes effect
            // without a new scheme.
            var scheme = await schemeProvider.GetSchemeAsync(connection.Key, entity.IdentityName);
            if (scheme is ExtAuthenticationScheme extscheme)
            {
                extscheme.Enable = entity.State;
            }

            _logger.LogInformation("update login provider: {id}, {name}, {identity} {type}, {state}", entity.Id, entity.Name, entity.IdentityName, entity.Type, entity.State);
            return Ok();
        }

        /// <summary>
        /// 删除登录方式
        /// </summary>
        [HttpDelete("{id}")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> DeleteLoginProvider(int id, [FromServices] ICurrentDbConnection connection, [FromServices] IExtAuthenticationSchemeProvider schemeProvider)
        {
            var entity = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                var msg = _localizer.GetString(MessageId.NotExist, MessageId.User);
                return NotFound(msg);
            }

            // Native account providers are refused here, matching Create, which also refuses them.
            if (entity.Type == LoginProviderType.NativeAccount)
            {
                return Conflict(_localizer.GetString(MessageId.InvalidOperation));
            }

            _repository.Remove(entity);

            if (await _repository.SaveAsync() < 1)
            {
                var msg = _localizer.GetString(MessageId.DeleteServerError, MessageId.User);
                return StatusCode(StatusCodes.Status500InternalServerError, msg);
            }

            var scheme = await schemeProvider.GetSchemeAsync(connection.Key, entity.IdentityName);
            // The scheme is not removed from the provider; it is disabled and marked deleted once
            // the row is gone.
            if (scheme is ExtAuthenticationScheme extscheme)
            {
                extscheme.Enable = false;
                extscheme.Deleted = true;
            }

            _logger.LogInformation("delete login provider: {id}, {name}, {identity} {type}, {state}", entity.Id, entity.Name, entity.IdentityName, entity.Type, entity.State);
            return Ok();
        }

        /// <summary>
        /// 查询登录方式的api信息
        /// </summary>
        /// <remarks>
        /// 登录方式扩展需要Web开发一个入口程序WebApplication，其作为终端用户的登录页，然后终端用户登录成功后返回Redirect应用系统的Url
        /// 和带有认证token的参数，该接口即返回web端，APP端需要访问的api地址，下挂类型由具体登录方式扩展接口类来实现；
        /// </remarks>
        /// <param name="id">登录方式主键</param>
        [HttpGet("{id}/apiinfo")]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        public async Task<IActionResult> GetLoginProviderApi(int id, [FromServices] ICurrentDbConnection connection)
        {
            var entity = await _repository.GetEntityAsync<LoginProviderEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                var msg = _localizer.GetString(MessageId.NotExist, MessageId.User);
                return NotFound(msg);
            }
            // The empty-identity check comes first, so a native account without an identity gets a
            // conflict rather than an empty list.
            if (string.IsNullOrEmpty(entity.IdentityName))
            {
                var msg = _localizer.GetString(MessageId.EmptyConflict, MessageId.LoginProviderIdentity);
                return Conflict(msg);
            }
            else if (entity.Type == LoginProviderType.NativeAccount)
            {
                // A native account has no external entry points, so an empty array is returned.
                return Ok(System.Linq.Enumerable.Empty<JObject>());
            }

            // Addresses are built from the solution key and identity name; Url.Action gives null
            // when no matching route exists.
            var area = "RouteProject";
            // The second argument of Url.Action is the controller name, so each address points to
            // an action on the RouteProject controller, filled with the project key and scheme
            // values.
            var values = new { project = connection.Key, scheme = entity.IdentityName };
            var apis = new List<JObject>
            {
                new JObject{["name"] = "web端地址",["address"] = Url.Action("RouteWeb", area, values)},
                new JObject{["name"] = "app端地址",["address"] = Url.Action("RouteApp", area, values)},
                new JObject{["name"] = "callback地址",["address"] = Url.Action("CallBack", area, values)}
            };
            // The result holds three entries, for the web, app and callback addresses, each with a
            // name and an address.
            return Ok(apis);
        }
    }
}
