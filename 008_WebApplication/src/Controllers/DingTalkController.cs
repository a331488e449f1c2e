/*
 * Serves the DingTalk settings endpoints under api/v1/dingtalk: an anonymous corp id lookup by
 * project key, plus reading, binding and unbinding the stored DingTalk configuration through the
 * settings repository. Binding first asks the submitted API host for an access token and stores
 * the token and options only if one comes back. GetAppId sets the injected connection's key to the
 * matched project's key before it reads the setting. Binding and unbinding also set or remove a
 * "loginDing" annotation on that connection.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Refit;
using WebApplication.Filters;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 钉钉
    /// </summary>
    [ApiController]
    [Route("api/v1/dingtalk")]
    [Produces("application/json")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DingTalkController : Controller
    {
        /// <summary>
        /// Injected through the constructor and shared by every action; the localizer supplies the
        /// response messages.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IConfigurationRepository _repository;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="repository"></param>
        /// <param name="stringLocalizer"></param>
        public DingTalkController(
            ILogger<DingTalkController> logger,
            IConfigurationRepository repository,
            IStringLocalizer stringLocalizer
        )
        {
            this._logger = logger;
            this._repository = repository;
            this._stringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// sid 取 appid
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="projectMananger"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("appid")]
        public async Task<IActionResult> GetAppId([FromQuery] string sid, [FromServices] IProjectManager projectMananger, [FromServices] ICurrentDbConnection connection)
        {
            string corpId = null;
            // FirstOrDefault yields null for an unknown sid, and the null-conditional then makes
            // the state test false, so unknown and inactive projects are treated alike.
            var project = projectMananger.FirstOrDefault(e => e.Key == sid);
            if (project?.State == (int)ProjectState.Active)
            {
                connection.Key = project.Key;
                // The type pattern also rejects a null or differently typed setting, leaving
                // corpId null.
                if (await this._repository.GetSettingAsync(SystemSetting.DingTalk) is DingTalkOption setting)
                {
                    corpId = setting.CorpId;
                }
            }

            // The response is always 200 with a CorpId property, so a missing project and a
            // missing configuration both return {"CorpId": null}.
            var result = new JObject
            {
                ["CorpId"] = corpId
            };

            return this.Ok(result);
        }

        /// <summary>
        /// 获取平台钉钉配置
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("account")]
        public async Task<IActionResult> GetDingTalkAccount()
        {
            // Returns the stored setting as is, which may be null when nothing is bound.
            var result = await _repository.GetSettingAsync(SystemSetting.DingTalk);
            return this.Ok(result);
        }

        /// <summary>
        /// 绑定平台钉钉
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("account")]
        public async Task<IActionResult> SetDingTalkAccount([FromBody] DingTalkOption setting, [FromServices] ICurrentDbConnection connection)
        {
            try
            {
                // The Refit client is built for each request from the submitted ApiHost, with the
                // Newtonsoft serializer so the token response is read as a JObject.
                var api = RestService.For<IDingTalkApi>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                var response = await api.GetAccessTokenAsync(setting.AppKey, setting.AppSecret);

                // A response without access_token is not treated as an error here; execution falls
                // through to the Conflict result.
                if (response.TryGetValue("access_token", out var t))
                {
                    var token = t.Value<string>();
                    // Both upserts are only queued, and the single SaveAsync below persists them
                    // together.
                    await this._repository.UpsertSettingAsync(SystemSetting.DingTalkToken, token);
                    await this._repository.UpsertSettingAsync(SystemSetting.DingTalk, setting);
                    await this._repository.SaveAsync();
                    ((IMutableAnnotatable)connection).SetAnnotation("loginDing", null);

                    return this.Ok(_stringLocalizer.GetRawString(LoggingEvents.DingtalkBindingSucces));
                }
            }
            catch (System.Exception e)
            {
                // Any failure, such as a bad host, a rejected request or a save error, is logged
                // and then answered with Conflict.
                this._logger.LogError(e, "Binding dingtalk account failed.");
            }

            // Reached either after an exception or when no token was returned.
            return this.Conflict(_stringLocalizer.GetRawString(LoggingEvents.DingtalkBindingFailed));
        }

        /// <summary>
        /// 解绑平台钉钉
        /// </summary>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("account")]
        public async Task<IActionResult> RemoveWorkWeiXinAccount([FromServices] ICurrentDbConnection connection)
        {
            // Both rows are deleted only when the check over either id succeeds; otherwise the
            // call returns an empty 200.
            if (await this._repository.CheckConflictAsync<SettingEntity>(e => e.Id == (int)SystemSetting.DingTalk || e.Id == (int)SystemSetting.DingTalkToken))
            {
                // Stub entities carrying only the Id identify the rows to delete; one SaveAsync
                // applies both deletions and returns the count logged below.
                await this._repository.DeleteEntityAsync(new SettingEntity { Id = (int)SystemSetting.DingTalk });
                await this._repository.DeleteEntityAsync(new SettingEntity { Id = (int)SystemSetting.DingTalkToken });
                var count = await this._repository.SaveAsync();
                this._logger.LogInformation($"Remove dingtalk {count} settings");
                ((IMutableAnnotatable)connection).RemoveAnnotation("loginDing");
                return this.Ok(_stringLocalizer.GetRawString(LoggingEvents.DingtalkBindingRemove));
            }

            // Same 200 status as a successful removal, but with no message body.
            return this.Ok();
        }
    }
}
