/*
 * Resolves an external identity string for a user, either by trading a one-time login code with
 * WeChat, WeCom or DingTalk, or by binding to an LDAP directory with the user's own credentials.
 * Per-provider hosts, app keys and cached access tokens come from the configuration repository on
 * each call, and Refit clients are built on the fly. No result is thrown back: every failure
 * leaves the empty string, which the caller must treat as "not resolved", and is logged.
 */
using DingTalk.Api;
using DingTalk.Api.Request;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Refit;
using System;
using System.DirectoryServices;
using System.Text;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Services
{
    public class ExternalLoginHandler : IExternalLoginHandler
    {
        private readonly ILogger _logger;

        private readonly IConfigurationRepository _repository;

        public ExternalLoginHandler(ILogger<ExternalLoginHandler> logger, IConfigurationRepository repository)
        {
            _logger = logger;
            _repository = repository;
        }
        /// <summary>
        /// Each branch only assigns openid on success and may keep the last provider response in
        /// json, so the shared log line after the switch can show what went wrong.
        /// </summary>
        public async Task<string> GetOpenIdAsync(string client, string code, EndPointType endPoint)
        {
            string openid = string.Empty;
            string token = string.Empty;
            JObject json = null;
            switch (endPoint)
            {
                case EndPointType.AppWeiXin:
                    // A missing or differently typed setting skips the branch silently, and the
                    // empty result is then logged below.
                    if (await _repository.GetSettingAsync(SystemSetting.WeChat) is WeiXinOption options)
                    {
                        var api = RestService.For<IWeiXinApi>(options.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                        var query = new WeiXinCodeQuery { AppId = options.AppId, Secret = options.AppSecret, Code = code };
                        json = await api.GetAuthorizationAccessTokenAsync(query, "authorization_code");
                        if (json.TryGetValue("openid", out JToken value))
                        {
                            openid = value.Value<string>();
                        }
                    }
                    break;
                case EndPointType.AppWorkWeiXin:
                    if (await _repository.GetSettingAsync(SystemSetting.WorkWeXin) is WorkWeiXinOption woption)
                    {
                        var api = RestService.For<IWorkWeiXin>(woption.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                        // The access token is read from stored settings rather than fetched, so it
                        // must already be cached; a non-string setting yields null.
                        token = await _repository.GetSettingAsync(SystemSetting.WorkWeXinToken) as string;
                        json = await api.GetUserInfoAsync(code, token);
                        // WeCom needs two calls: the code gives a UserId, then the same token
                        // converts that UserId into an openid.
                        if (json.TryGetValue("UserId", out JToken value))
                        {
                            var id = value.Value<string>();
                            var req = new WorkWeiXinId { UserId = id };
                            var resp = await api.GetOpenIdAsync(token, req);
                            if (resp.TryGetValue("openid", out JToken uid))
                            {
                                openid = uid.Value<string>();
                            }
                        }

                    }
                    break;
                case EndPointType.AppDingDing:
                    // Both settings are loaded before the type check because the token is needed
                    // by either login path.
                    var dtoption = await _repository.GetSettingAsync(SystemSetting.DingTalk);
                    token = await _repository.GetSettingAsync(SystemSetting.DingTalkToken) as string;
                    if (dtoption is DingTalkOption doption)
                    {
                        // "app" clients use the in-app code, whose userid is returned directly;
                        // other clients use the scan-login flow below.
                        if (client == "app")
                        {
                            var api = RestService.For<IDingTalkApi>(doption.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));                            
                            json = await api.GetUserInfoAsync(code, token);
                            if (json.TryGetValue("userid", out JToken value))
                            {
                                openid = value.Value<string>();
                            }
                        }
                        else
                        {
                            try { 
                                var client1 = new DefaultDingTalkClient("https://oapi.dingtalk.com/sns/getuserinfo_bycode");
                                var req = new OapiSnsGetuserinfoBycodeRequest() { TmpAuthCode = code };
                                // The temporary code is exchanged with the separate login app key
                                // and secret, yielding a unionid rather than a user id.
                                var resp = client1.Execute(req, doption.LoginAppId, doption.LoginAppSecret);
                                if(resp.IsError || resp.Errcode != 0)
                                {
                                    json = JObject.FromObject(resp);
                                    // This break leaves the whole switch, skipping the second call
                                    // and falling through to the failure log with the error
                                    // response in json.
                                    break;
                                }
                                var client2 = new DefaultDingTalkClient("https://oapi.dingtalk.com/user/getUseridByUnionid");
                                var req2 = new OapiUserGetUseridByUnionidRequest() { Unionid = resp.UserInfo.Unionid };
                                req2.SetHttpMethod("GET");                                
                                // The unionid is mapped to a corporate userid with the stored
                                // access token, and that userid becomes the returned value.
                                var resp2 = client2.Execute(req2, token);
                                if (resp2.IsError || resp2.Errcode != 0)
                                {
                                    json = JObject.FromObject(resp2);
                                    break;
                                }
                                openid = resp2.Userid;
                            }
                            catch(Exception ex)
                            {
                                // json stays null here, so the later log line records no response
                                // body; the exception is logged separately.
                                _logger.LogError(ex, "Get user id from DingTalk failed.");
                            }
                        }
                    }
                    break;
            }

            // An empty or whitespace result also covers unknown endpoint types, which match no
            // case.
            if (string.IsNullOrWhiteSpace(openid))
            {
                _logger.LogError($"Get user external openid failed, endPoint={endPoint}, error={json}");
            }

            return openid;
        }

        /// <summary>
        /// The directory is read as the user themselves, so a successful search doubles as a
        /// credential check; the result is the entry's GUID text.
        /// </summary>
        public async Task<string> GetLdapIdAsync(string userName, string password)
        {
            var setting = await _repository.GetSettingAsync(SystemSetting.Ldap);
            // DirectoryEntry binds lazily, so wrong credentials or an unreachable server surface
            // only when FindOne runs, inside the try.
            DirectoryEntry entry = new DirectoryEntry($"LDAP://{setting}", userName, password);
            DirectorySearcher searcher = new DirectorySearcher(entry)
            {
                Filter = $"(samaccountName={EscapeLdapFilterValue(userName)}) "
            };
            searcher.PropertiesToLoad.Add("cn");
            var openid = string.Empty;
            try
            {
                var result = searcher.FindOne()?.GetDirectoryEntry();
                openid = result.Guid.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Get user external openid failed, endPoint={EndPointType.Ldap}, error={ex.Message}");
            }
            finally
            {
                // Disposing the root entry in finally releases the bind whether or not the search
                // succeeded.
                entry.Dispose();
            }
            await Task.CompletedTask;
            return openid;
        }

        /// <summary>
        /// Applies LDAP filter escaping: each of the five special characters becomes a backslash
        /// plus its two-digit hex code, e.g. "a*b" becomes "a\2ab"; null or empty input returns an
        /// empty string.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(ch); break;
                }
            }
            return builder.ToString();
        }

    }
}
