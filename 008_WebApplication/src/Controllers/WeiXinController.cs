/*
 * Exposes HTTP endpoints under api/v1/weixin that manage a WeChat account binding, kept as
 * settings in the configuration repository. Binding takes the posted credentials, fetches an
 * access token and a jsapi ticket from the remote API, stores both, matches template ids by title
 * and then saves the option. The ticket endpoint signs a page URL with the stored ticket, so a
 * successful binding must come first. Anonymous callers can look up a project's app id, and
 * removal deletes the stored setting rows together.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Exceptions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Options;
using Renvevio.Resources;
using Renvevio.Services;
using WebApplication.Extensions;
using WebApplication.Filters;
using System.Collections.Generic;
using System.Net;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using System.Text;
using Refit;
using System.Threading.Tasks;

namespace WebApplication.Controllers
{
    [ApiController]
    [Route("api/v1/weixin")]
    [Produces("application/json")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class WeiXinController : Controller
    {
        private readonly ILogger _logger = null;
        private readonly IStringLocalizer _stringLocalizer = null;
        private readonly IConfigurationRepository _repository = null;

        public WeiXinController(ILogger<WeiXinController> logger, IConfigurationRepository repository, IStringLocalizer stringLocalizer)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// Anonymous, so it can run before sign-in. An unmatched or inactive project, or a missing
        /// setting, still returns 200 with {"AppId": null} rather than an error.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("appid")]
        public async Task<IActionResult> GetAppId([FromQuery] string sid,
            [FromServices] IProjectManager projectMananger,
            [FromServices] ICurrentDbConnection connection)
        {
            string appId = null;

            var project = projectMananger.FirstOrDefault(e => e.Key == sid);

            if (project != null && project.State == (int)ProjectState.Active)
            {
                // The key is assigned before the repository read, so the setting lookup runs with
                // the matched project's key in place.
                connection.Key = project.Key;

                // The `as` cast yields null when the stored setting is not a WeiXinOption, which
                // leaves appId null.
                var setting = await _repository.GetSettingAsync(SystemSetting.WeChat)
                    as WeiXinOption;

                if (setting != null)
                {
                    appId = setting.AppId;
                };
            }

            var result = new Newtonsoft.Json.Linq.JObject
            {
                ["AppId"] = appId
            };

            return Ok(result);
        }

        /// <summary>
        /// Builds the signed jsapi config for the given page.
        /// </summary>
        /// <param name="url">the url</param>
        /// <param name="factory">the factory</param>
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("ticket")]
        public async Task<IActionResult> GetTicket([FromQuery] string url, [FromServices] ICryptographyAlgorithmFactory factory)
        {
            var ticket = await _repository.GetSettingAsync(SystemSetting.WeChatTicket);
            // Format "N" gives 32 hex digits with no hyphens.
            var nonce = Guid.NewGuid().ToString("N");
            var dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Seconds since the Unix epoch. Convert.ToInt64 rounds to the nearest whole second
            // rather than truncating: 90.5 becomes 90 and 91.5 becomes 92.
            var num = Convert.ToInt64((DateTime.UtcNow - dateTime).TotalSeconds);
            var list = new List<string>
                {
                    string.Format("jsapi_ticket={0}", ticket),
                    "noncestr=" + nonce,
                    string.Format("timestamp={0}", num),
                    "url=" + url
                };

            // The four keys differ in their first letter, so the sort always yields jsapi_ticket,
            // noncestr, timestamp, url before they are joined with "&".
            list.Sort();
            using (var hashAlgorithm = factory.CreateHashAlgorithm("SHA1"))
            {
                var bytes = Encoding.UTF8.GetBytes(string.Join("&", list));
                // BitConverter produces dash-separated uppercase pairs such as "A1-B2-…". Removing
                // the dashes leaves a 40-character uppercase SHA-1 hex string.
                var sha1String = BitConverter.ToString(hashAlgorithm.ComputeHash(bytes));
                sha1String = sha1String.Replace("-", "");

                // The nonce and timestamp used in the hash are returned so the client can submit
                // the same values with the signature. The url is not echoed back.
                var config = new JObject
                {
                    ["jsapi_ticket"] = ticket.ToString(),
                    ["noncestr"] = nonce,
                    ["timestamp"] = num,
                    ["signature"] = sha1String
                };

                await Task.CompletedTask;
                return Ok(config);
            }
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("account")]
        public async Task<IActionResult> GetWeiXinAccount()
        {
            var result = await _repository.GetSettingAsync(SystemSetting.WeChat);

            return Ok(result);
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("account")]
        public async Task<IActionResult> SetWeiXinAccount([FromBody] WeiXinOption setting)
        {
            try
            {
                // A Refit client is built per request against the ApiHost from the request body,
                // using Newtonsoft so that responses arrive as JObject.
                var api = RestService.For<IWeiXinApi>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                var query = new WeiXinTokenQuery()
                {
                    AppId = setting.AppId,
                    Secret = setting.AppSecret
                };

                JToken value;
                var json = await api.GetAccessTokenAsync(query, "client_credential");

                // A response without access_token, such as an error body, returns Conflict before
                // anything is stored.
                if (json.TryGetValue("access_token", out value))
                {
                    var accessToken = value as JToken;
                    var accessString = accessToken.Value<string>();

                    // The token is upserted before the ticket request because that request needs
                    // it. It is only committed by the SaveAsync call further down.
                    await _repository.UpsertSettingAsync(SystemSetting.WeChatToken, accessString);

                    var ticketJson = await api.GetTicketAsync(accessString, "jsapi");

                    // A missing ticket does not stop the binding. Processing continues and no
                    // ticket upsert is made.
                    if (ticketJson.TryGetValue("ticket", out value))
                    {
                        var ticketToken = value as JToken;
                        var ticketString = ticketToken.Value<string>();

                        await _repository.UpsertSettingAsync(SystemSetting.WeChatTicket, ticketString);
                    }

                    var templateJToken = await api.GetMessageTemplateListAsync(accessString);

                    // A template whose title equals a configured name overwrites that id, so with
                    // duplicate titles the last one wins. Names with no match keep the ids sent in
                    // the body. A missing template_list makes the loop throw, and the catch turns
                    // that into Conflict.
                    foreach (JToken obj in templateJToken["template_list"])
                    {
                        if (obj["title"].Value<string>() == setting.MessageTemplateName)
                        {
                            setting.MessageTemplateId = obj["template_id"].Value<string>();
                        }

                        if (obj["title"].Value<string>() == setting.WarningTemplateName)
                        {
                            setting.WarningTemplateId = obj["template_id"].Value<string>();
                        }

                    }
                }
                else
                {
                    return Conflict(_stringLocalizer.GetRawString(LoggingEvents.WeixinBindingFailed));
                }

                // This overrides any Type value the client sent.
                setting.Type = 1;
                await _repository.UpsertSettingAsync(SystemSetting.WeChat, setting);

                // SaveAsync runs once, after the token, ticket and option upserts.
                await _repository.SaveAsync();

                return Ok(_stringLocalizer.GetRawString(LoggingEvents.WeixinBindingSucces));
            }
            catch (Exception ex)
            {
                // An exception from the remote calls, the JSON parsing or the repository is
                // logged. It then falls through to the same Conflict message as a missing token.
                _logger.LogError(ex, "Binding weixin account failed.");
            }

            return Conflict(_stringLocalizer.GetRawString(LoggingEvents.WeixinBindingFailed));
        }

        /// <summary>
        /// Unlike the other account endpoints, only the designer filter applies here.
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("account")]
        public async Task<IActionResult> RemoveWorkWeiXinAccount()
        {
            // Deletion only happens if at least one of the three setting ids exists. Otherwise the
            // result is an empty Ok.
            var isExists = await _repository.CheckConflictAsync<SettingEntity>(e => e.Id == 10001 || e.Id == 10002 || e.Id == 10003);

            if (isExists)
            {
                // All three ids are deleted through stub entities, even when only some of them
                // exist.
                await _repository.DeleteEntityAsync(new SettingEntity { Id = 10001 });
                await _repository.DeleteEntityAsync(new SettingEntity { Id = 10002 });
                await _repository.DeleteEntityAsync(new SettingEntity { Id = 10003 });
                var result = await _repository.SaveAsync();

                // Logs the value returned by SaveAsync alongside the removal message.
                _logger.LogInformation($"Remove weixin {result} settings");

                return Ok(_stringLocalizer.GetRawString(LoggingEvents.WeixinBindingRemove));
            }

            return Ok();
        }
    }
}
