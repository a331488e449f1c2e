/*
 * ASP.NET Core endpoints that manage a project's Work WeiXin link, using three entries kept
 * through the configuration repository: the account setting, its access token and a jsapi ticket.
 * An anonymous call looks up a project by key and returns its CorpId, and a signed call builds a
 * jsapi signature for a page URL. Saving an account first fetches an access token with the given
 * credentials and stores nothing unless that works. Saving and removing both change the
 * "loginWorkWeixin" annotation on the current connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Refit;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 企业(业界)微信接口.
    /// </summary>
    [ApiController]
    [Route("api/v1/workweixin")]
    [Produces("application/json")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WorkWeiXinController : Controller
    {
        private readonly ILogger _logger;
        private readonly IConfigurationRepository _repository;
        private readonly IStringLocalizer _stringLocalizer;

        /// <summary>
        /// 构造函数.
        /// </summary>
        public WorkWeiXinController(ILogger<WorkWeiXinController> logger, IConfigurationRepository repository, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// 获取企业(业界)微信CorpId.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("appid")]
        public async Task<IActionResult> GetAppId(
            [FromQuery] string sid,
            [FromServices] IProjectManager projectMananger,
            [FromServices] ICurrentDbConnection connection)
        {
            // Only a found project with State 1 reaches the lookup; any other sid still returns
            // 200, with CorpId set to null.
            var project = projectMananger.FirstOrDefault(e => e.Key == sid);
            string corpId = null;
            if (project != null && project.State == 1)
            {
                // The key is assigned before the setting read, so that read runs with this
                // project's key on the current connection.
                connection.Key = project.Key;
                // If the setting is missing or is not a WorkWeiXinOption, corpId stays null.
                if (await _repository.GetSettingAsync(SystemSetting.WorkWeXin) is WorkWeiXinOption option)
                {
                    corpId = option.CorpId;
                }
            }

            var obj = new JObject { ["CorpId"] = corpId };
            return Ok(obj);
        }

        /// <summary>
        /// 获取企业微信jsapi_ticket调用签名.
        /// </summary>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("ticket")]
        public async Task<IActionResult> GetTicket([FromQuery]string url, [FromServices]ICryptographyAlgorithmFactory factory)
        {
            var jsTicket = await _repository.GetSettingAsync(SystemSetting.WorkWeXinTicket);

            // The "N" format gives 32 hex digits with no hyphens.
            string nonceStr = Guid.NewGuid().ToString("N");

            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Unix time in whole seconds: Convert.ToInt64 rounds the double to the nearest
            // integer, so 12.6 becomes 13.
            long timeStamp = Convert.ToInt64((DateTime.UtcNow - start).TotalSeconds);

            // The url is used as given, with no encoding.
            var paramArr = new List<string> { string.Format("jsapi_ticket={0}", jsTicket), "noncestr=" + nonceStr, string.Format("timestamp={0}", timeStamp), "url=" + url };
            // Each key starts with a different letter, so sorting gives jsapi_ticket, noncestr,
            // timestamp, url, joined as "jsapi_ticket=T&noncestr=N&timestamp=123&url=U".
            paramArr.Sort();

            using var hash = factory.CreateHashAlgorithm("SHA1");
            var byteStr = Encoding.UTF8.GetBytes(string.Join("&", paramArr));

            // BitConverter writes uppercase hex pairs joined by hyphens, such as "0A-1B"; removing
            // the hyphens gives "0A1B", which is 40 characters for a 20-byte digest.
            string signature = BitConverter.ToString(hash.ComputeHash(byteStr));
            signature = signature.Replace("-", "");

            // The url is not returned, so the caller must sign with the same url it sent.
            var config = new JObject
            {
                ["jsapi_ticket"] = jsTicket.ToString(),
                ["noncestr"] = nonceStr,
                ["timestamp"] = timeStamp,
                ["signature"] = signature
            };

            return Ok(config);
        }

        /// <summary>
        /// 获取企业微信应用的相关信息,appId,corpSecret等.
        /// </summary>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("account")]
        public async Task<IActionResult> GetWorkWeiXinAccount()
        {
            // The stored setting is returned as it is, including any secret it holds.
            var setting = await _repository.GetSettingAsync(SystemSetting.WorkWeXin);
            return Ok(setting);
        }

        /// <summary>
        /// 设置企业微信应用的相关信息,appId,corpSecret等.
        /// </summary>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("account")]
        public async Task<IActionResult> SetWorkWeiXinAccount([FromBody]WorkWeiXinOption setting, [FromServices] ICurrentDbConnection connection)
        {
            try
            {
                // A Refit client is built for the submitted ApiHost and checks the credentials by
                // asking for an access token.
                var response = await RestService.For<IWorkWeiXin>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer())).GetAccessTokenAsync(setting.CorpId, setting.CorpSecret);
                // A reply without access_token falls through to Conflict and writes nothing.
                if (response.TryGetValue("access_token", out var toeknObj))
                {
                    string token = toeknObj.Value<string>();
                    await _repository.UpsertSettingAsync(SystemSetting.WorkWeXinToken, token);
                    // Type is set to 1 before saving. The token and the setting are then both
                    // committed by the single SaveAsync.
                    setting.Type = 1;
                    await _repository.UpsertSettingAsync(SystemSetting.WorkWeXin, setting);
                    await _repository.SaveAsync();
                    connection.SetAnnotation("loginWorkWeixin", null);
                    return Ok(_stringLocalizer.GetRawString(LoggingEvents.WorkWeixinBindingSucces));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the call or from saving is logged and becomes the same
                // Conflict reply.
                _logger.LogError(ex, "Binding work weixin account failed.");
            }

            return Conflict(_stringLocalizer.GetRawString(LoggingEvents.WorkWeixinBindingFailed));
        }

        /// <summary>
        /// 移除企业微信应用的相关信息.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("account")]
        public async Task<IActionResult> RemoveWorkWeiXinAccount([FromServices] ICurrentDbConnection connection)
        {
            // This goes ahead if either entry exists, and then deletes both by Id using stub
            // entities.
            if (await _repository.CheckConflictAsync<SettingEntity>(e => e.Id == (int)SystemSetting.WorkWeXin || e.Id == (int)SystemSetting.WorkWeXinToken))
            {
                await _repository.DeleteEntityAsync(new SettingEntity { Id = (int)SystemSetting.WorkWeXin });
                await _repository.DeleteEntityAsync(new SettingEntity { Id = (int)SystemSetting.WorkWeXinToken });
                int rows = await _repository.SaveAsync();
                _logger.LogInformation($"Remove work weixin {rows} settings");

                connection.RemoveAnnotation("loginWorkWeixin");
                return Ok(_stringLocalizer.GetRawString(LoggingEvents.WorkWeixinBindingRemove));
            }

            // With nothing to remove, this returns an empty 200 and leaves the annotation as it
            // is.
            return Ok();
        }
    }
}
