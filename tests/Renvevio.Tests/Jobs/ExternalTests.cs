/*
 * Drives the program's DingTalk, WeiXin and WorkWeiXin account routes and its external log-ins
 * against a single in-process OpenPlatformServer, whose Url is written into three environment
 * variables when the static Server field is first initialised. Each test registers the apps and
 * users it needs on that server under fresh names, calls the host's routes, then checks what
 * landed in tb_sys_setting and, through AppOf, that a stored token is one the server issued to
 * that app. The HTTP log-in routes are expected to fail with 500 at the licence, so each log-in
 * test then calls IExternalLoginHandler in its own scope to reach the code exchange behind it. The
 * WeChat scheme test walks the OAuth challenge, callback and state by hand, carrying the
 * challenge's cookies into the callback.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OpenPlatforms;
using Quartz;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// DingTalk, WeiXin and WorkWeiXin accounts and the external log-ins, against the OpenPlatforms
    /// stand-in (stubs/OpenPlatforms) that the settings DINGTALK_SERVER_URL, WEIXIN_SERVER_URL and
    /// WORKWEIXIN_SERVER_URL point the program at.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class ExternalTests
    {
        /// <summary>
        /// Static, so every test in the class shares one server whose apps, users and templates
        /// accumulate across tests; that is why each test names what it adds through Unique.
        /// </summary>
        private static readonly OpenPlatformServer Server = Start();
        private readonly SolutionHost _host;

        public ExternalTests(SolutionHost host) { _host = host; }

        private static OpenPlatformServer Start()
        {
            var server = new OpenPlatformServer();
            // All three platforms' base addresses point at the same server, which tells them apart
            // by path alone.
            foreach (var name in new[] { "DINGTALK_SERVER_URL", "WEIXIN_SERVER_URL", "WORKWEIXIN_SERVER_URL" })
            {
                Environment.SetEnvironmentVariable(name, server.Url);
            }
            return server;
        }

        /// <summary>
        /// Prefix plus the first 8 hex digits of a new GUID, e.g. "ding" becomes something like
        /// "ding3f2a9c1b", keeping names apart on the shared server and database.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Null when the row is missing and also when its value is not a string.
        /// </summary>
        private string Setting(SystemSetting id) => _host.Scalar("SELECT value FROM tb_sys_setting WHERE id = @p0", (int)id) as string;

        /// <summary>
        /// True only for exactly one row, so a missing setting and a duplicated one both give
        /// false.
        /// </summary>
        private bool HasSetting(SystemSetting id) => Convert.ToInt32(_host.Scalar("SELECT count(*) FROM tb_sys_setting WHERE id = @p0", (int)id)) == 1;

        private async Task<JToken> AnonymousAsync(string route)
        {
            // Goes through the host's client directly rather than CallAsync, and asserts a 200
            // before parsing.
            var response = await _host.Client.GetAsync(route);
            Assert.Equal(200, (int)response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>What WeiXin's and WorkWeiXin's JS-SDK check: SHA1 of the sorted key=value pairs.</summary>
        private static string Signature(JToken config, string url)
        {
            // Keys are in alphabetical order and the url goes in as given, unescaped;
            // Convert.ToHexString gives upper-case hex and Assert.Equal compares case-sensitively,
            // so the program's signature must come out upper-case too.
            var text = $"jsapi_ticket={config["jsapi_ticket"]}&noncestr={config["noncestr"]}&timestamp={config["timestamp"]}&url={url}";
            using var sha1 = SHA1.Create();
            return Convert.ToHexString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The log-in routes stop where they take ILicenseHelper: AccountController can't be made
        /// without a licence (LicenseHelper finds none), so they answer 500.
        /// </summary>
        private async Task AssertStopsAtLicenceAsync(string route, Dictionary<string, string> form)
        {
            // Only errors logged after this count are searched, so an earlier test's licence
            // failure can't satisfy the assertion.
            var seen = _host.Errors.Count;
            var response = await _host.Client.PostAsync(route, new FormUrlEncodedContent(form));
            Assert.Equal(500, (int)response.StatusCode);
            Assert.Contains(_host.Errors.Skip(seen), e => e.Contains("Renvevio.Services.LicenseHelper..ctor"));
        }

        private Task AssertLoginStopsAtLicenceAsync(string route, string code)
            => AssertStopsAtLicenceAsync(route, new Dictionary<string, string> { ["sid"] = SolutionHost.Solution, ["client_id"] = "app", ["code"] = code });

        /// <summary>What the log-in routes call after their licence: the external id of a log-in code.</summary>
        private async Task<string> OpenIdBehindLicenceAsync(string client, string code, EndPointType endPoint)
        {
            // A fresh scope with its connection Key set to the test solution, so the handler's
            // scoped services read that solution's settings, including the bound app's
            // credentials.
            using var scope = _host.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
            return await scope.ServiceProvider.GetRequiredService<IExternalLoginHandler>().GetOpenIdAsync(client, code, endPoint);
        }

        private async Task BindDingTalkAsync(string key, string loginApp)
        {
            // Both the corp app and the separate log-in app are registered with "secret-" plus
            // their name, the same secret the bind call then sends, so the program's token and
            // signed log-in calls both pass the server's checks.
            Server.AddApp(key, "secret-" + key);
            Server.AddApp(loginApp, "secret-" + loginApp);
            await _host.CallAsync(HttpMethod.Post, "api/v1/dingtalk/account", new { corpId = "corp-" + key, appKey = key, appSecret = "secret-" + key, agentId = 7, loginAppId = loginApp, loginAppSecret = "secret-" + loginApp });
        }

        private async Task BindWeiXinAsync(string appId, string message = null)
        {
            Server.AddApp(appId, "secret-" + appId);
            await _host.CallAsync(HttpMethod.Post, "api/v1/weixin/account", new { appId, appSecret = "secret-" + appId, messageTemplateName = message });
        }

        private async Task BindWorkWeiXinAsync(string corpId)
        {
            Server.AddApp(corpId, "secret-" + corpId);
            await _host.CallAsync(HttpMethod.Post, "api/v1/workweixin/account", new { corpId, corpSecret = "secret-" + corpId, agentId = 3 });
        }

        [Fact]
        public async Task DingTalkAccountBindsWithATokenTheServerIssuedReadsAndRemoves()
        {
            var key = Unique("ding");
            Server.AddApp(key, "right");
            // Removes any DingTalk account left by an earlier run, so the failed bind below is
            // checked against an empty setting.
            await _host.CallAsync(HttpMethod.Delete, "api/v1/dingtalk/account");
            // The server knows this key only with the secret "right", so "wrong" gets errcode
            // 40001, which the route turns into a 409 without storing the account.
            await _host.CallAsync(HttpMethod.Post, "api/v1/dingtalk/account", new { corpId = "c1", appKey = key, appSecret = "wrong" }, expect: 409);
            Assert.False(HasSetting(SystemSetting.DingTalk));

            await _host.CallAsync(HttpMethod.Post, "api/v1/dingtalk/account", new { corpId = "corp-" + key, appKey = key, appSecret = "right", agentId = 7 });
            // The stored DingTalk token must be one the server issued to this key, not merely a
            // non-empty value.
            Assert.Equal(key, Server.AppOf(Setting(SystemSetting.DingTalkToken)));
            var account = await _host.CallAsync(HttpMethod.Get, "api/v1/dingtalk/account");
            Assert.Equal(key, (string)account["appKey"]);
            Assert.Equal(7, (int)account["agentId"]);
            Assert.Equal("corp-" + key, (string)(await AnonymousAsync("api/v1/dingtalk/appid?sid=" + SolutionHost.Solution))["CorpId"]);
            // An unknown sid still answers 200, with CorpId null.
            Assert.Null((string)(await AnonymousAsync("api/v1/dingtalk/appid?sid=nosuch"))["CorpId"]);

            await _host.CallAsync(HttpMethod.Delete, "api/v1/dingtalk/account");
            // Removing the account clears both the account setting and its token.
            Assert.False(HasSetting(SystemSetting.DingTalk) || HasSetting(SystemSetting.DingTalkToken));
            Assert.Null((string)(await AnonymousAsync("api/v1/dingtalk/appid?sid=" + SolutionHost.Solution))["CorpId"]);
        }

        [Fact]
        public async Task WeiXinAccountBindsTokenTicketAndTemplatesSignsPagesAndRemoves()
        {
            var appId = Unique("wx");
            // The template is added before binding, so when the program lists the official
            // account's templates it finds this title and stores its id.
            var template = Server.AddTemplate("message " + appId);
            await _host.CallAsync(HttpMethod.Post, "api/v1/weixin/account", new { appId, appSecret = "wrong" }, expect: 409);
            await BindWeiXinAsync(appId, "message " + appId);
            Assert.Equal(appId, Server.AppOf(Setting(SystemSetting.WeChatToken)));

            var account = await _host.CallAsync(HttpMethod.Get, "api/v1/weixin/account");
            Assert.Equal(appId, (string)account["appId"]);
            Assert.Equal(template, (string)account["messageTemplateId"]);
            Assert.Equal(1, (int)account["type"]);
            Assert.Equal(appId, (string)(await AnonymousAsync("api/v1/weixin/appid?sid=" + SolutionHost.Solution))["AppId"]);

            var url = "http://127.0.0.1/page?a=1";
            // The url is escaped into the query and signed in its unescaped form, which is what
            // Signature recomputes.
            var config = await _host.CallAsync(HttpMethod.Get, "api/v1/weixin/ticket?url=" + Uri.EscapeDataString(url), designer: false);
            // The page config must carry the same ticket the program stored, and its signature
            // must match one recomputed from that config and url.
            Assert.Equal(Setting(SystemSetting.WeChatTicket), (string)config["jsapi_ticket"]);
            Assert.Equal(Signature(config, url), (string)config["signature"]);

            await _host.CallAsync(HttpMethod.Delete, "api/v1/weixin/account");
            Assert.False(HasSetting(SystemSetting.WeChat) || HasSetting(SystemSetting.WeChatTicket) || HasSetting(SystemSetting.WeChatToken));
        }

        [Fact]
        public async Task WorkWeiXinAccountBindsRefreshesItsTicketSignsPagesAndRemoves()
        {
            var corpId = Unique("ww");
            Server.AddApp(corpId, "right");
            await _host.CallAsync(HttpMethod.Post, "api/v1/workweixin/account", new { corpId, corpSecret = "wrong" }, expect: 409);
            await _host.CallAsync(HttpMethod.Post, "api/v1/workweixin/account", new { corpId, corpSecret = "right", agentId = 3 });
            Assert.Equal(corpId, Server.AppOf(Setting(SystemSetting.WorkWeXinToken)));
            var account = await _host.CallAsync(HttpMethod.Get, "api/v1/workweixin/account");
            Assert.Equal(3, (int)account["agentId"]);
            Assert.Equal(corpId, (string)(await AnonymousAsync("api/v1/workweixin/appid?sid=" + SolutionHost.Solution))["CorpId"]);

            // The ticket comes from the solution's RefreshTokenJob, which BackgroundSchedulerService
            // schedules (StartNow, then every two hours) for the solutions active at start: run it now.
            var before = Setting(SystemSetting.WorkWeXinTicket);
            // The job is scheduled on the solution's scheduler from a scope whose connection Key
            // names the test solution, the same way the pages' services are set up.
            using (var scope = _host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ICurrentDbConnection>().Key = SolutionHost.Solution;
                var scheduler = scope.ServiceProvider.GetRequiredService<ICurrentScheduler>().SolutionInstance;
                await scheduler.ScheduleJob(JobBuilder.Create<RefreshTokenJob>().Build(), TriggerBuilder.Create().StartNow().Build());
            }
            // Polls up to 100 times at 100 ms, about ten seconds, stopping as soon as the stored
            // ticket changes; if it never changes, the NotEqual below fails.
            for (var i = 0; i < 100 && Setting(SystemSetting.WorkWeXinTicket) == before; i++)
            {
                await Task.Delay(100);
            }
            var url = "http://127.0.0.1/work";
            var config = await _host.CallAsync(HttpMethod.Get, "api/v1/workweixin/ticket?url=" + Uri.EscapeDataString(url), designer: false);
            Assert.NotEqual(before, (string)config["jsapi_ticket"]);
            Assert.Equal(Setting(SystemSetting.WorkWeXinTicket), (string)config["jsapi_ticket"]);
            Assert.Equal(Signature(config, url), (string)config["signature"]);

            await _host.CallAsync(HttpMethod.Delete, "api/v1/workweixin/account");
            Assert.False(HasSetting(SystemSetting.WorkWeXin) || HasSetting(SystemSetting.WorkWeXinToken));
        }

        [Fact]
        public async Task DingTalkLoginStopsAtTheLicenceAndBehindItBothCodeExchangesFindTheUser()
        {
            // Separate unique names for the corp app and the log-in app, so both are registered
            // with the server before binding.
            await BindDingTalkAsync(Unique("dk"), Unique("dl"));
            var user = Unique("du");
            Server.AddUser(user, "union-" + user, "Ding User");
            // This first code goes to the HTTP route, which answers 500 at the licence; the
            // exchanges below each take a new code from SignIn.
            await AssertLoginStopsAtLicenceAsync("api/v1/account/login/dingtalk", Server.SignIn(user));

            // Both the "app" and "web" clients resolve to the DingTalk user id rather than the
            // "union-" open id registered beside it.
            Assert.Equal(user, await OpenIdBehindLicenceAsync("app", Server.SignIn(user), EndPointType.AppDingDing));
            Assert.Equal(user, await OpenIdBehindLicenceAsync("web", Server.SignIn(user), EndPointType.AppDingDing));
            // A code the server never issued gives an empty string rather than an exception.
            Assert.Equal(string.Empty, await OpenIdBehindLicenceAsync("web", "used-or-unknown", EndPointType.AppDingDing));
        }

        [Fact]
        public async Task WeChatLoginStopsAtTheLicenceAndBehindItTheCodeGivesTheOpenid()
        {
            await BindWeiXinAsync(Unique("wl"));
            var user = Unique("wu");
            Server.AddUser(user, "open-" + user, "WeChat User");
            await AssertLoginStopsAtLicenceAsync("api/v1/account/login/wechat", Server.SignIn(user));

            var code = Server.SignIn(user);
            Assert.Equal("open-" + user, await OpenIdBehindLicenceAsync("app", code, EndPointType.AppWeiXin));
            // The same code a second time gives an empty string, because the server removes a code
            // the first time it is exchanged.
            Assert.Equal(string.Empty, await OpenIdBehindLicenceAsync("app", code, EndPointType.AppWeiXin));
        }

        [Fact]
        public async Task WorkWeChatLoginStopsAtTheLicenceAndBehindItTheCodeGivesTheOpenid()
        {
            await BindWorkWeiXinAsync(Unique("wc"));
            var user = Unique("wwu");
            Server.AddUser(user, "open-" + user, "Work User");
            await AssertLoginStopsAtLicenceAsync("api/v1/account/login/workwechat", Server.SignIn(user));

            Assert.Equal("open-" + user, await OpenIdBehindLicenceAsync("app", Server.SignIn(user), EndPointType.AppWorkWeiXin));
            // An unknown code gives an empty string, as with DingTalk.
            Assert.Equal(string.Empty, await OpenIdBehindLicenceAsync("app", "unknown", EndPointType.AppWorkWeiXin));
        }

        [Fact]
        public async Task WeChatSchemeChallengesAndItsCallbackRegistersTheUserAndLeavesALoginState()
        {
            var appId = Unique("ws");
            Server.AddApp(appId, "secret");
            var scheme = Unique("wechat");
            var user = Unique("su");
            Server.AddUser(user, "open-" + user, "Scheme " + user);
            // The lowest existing department and role ids, used as where self-registered users of
            // the scheme are placed.
            var dept = _host.Scalar("SELECT min(id) FROM tb_sys_dept");
            var role = _host.Scalar("SELECT min(id) FROM tb_sys_role");
            // Type 3 with registration on; the endpoints point at the server, except that
            // /connect/qrconnect is served by nothing and only ever appears in the redirect's
            // Location, which the test never follows.
            await _host.CallAsync(HttpMethod.Post, "api/v1/LoginProviders", new
            {
                name = scheme, identityName = scheme, type = 3, registration = true, deptId = dept, roleId = role,
                option = new
                {
                    ClientId = appId, ClientSecret = "secret",
                    AuthorizationEndpoint = Server.Url + "/connect/qrconnect",
                    TokenEndpoint = Server.Url + "/sns/oauth2/access_token",
                    UserInformationEndpoint = Server.Url + "/sns/userinfo"
                }
            });
            var provider = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_login_provider WHERE identity_name = @p0", scheme));

            // An unknown scheme name answers 409.
            Assert.Equal(409, (int)(await _host.Client.GetAsync($"{SolutionHost.Solution}/web/nosuch")).StatusCode);
            var app = await _host.Client.GetAsync($"{SolutionHost.Solution}/app/{scheme}");
            Assert.Equal(302, (int)app.StatusCode);
            var challenge = await _host.Client.GetAsync($"{SolutionHost.Solution}/web/{scheme}");
            Assert.Equal(302, (int)challenge.StatusCode);
            var location = challenge.Headers.Location.ToString();
            Assert.StartsWith(Server.Url + "/connect/qrconnect?appid=" + appId, location);
            // The state is read from the Location's query with any fragment dropped, to send back
            // on the callback as WeiXin would.
            var state = QueryHelpers.ParseQuery(new Uri(location.Split('#')[0]).Query)["state"].ToString();
            // Keeps only the name=value part of each Set-Cookie, so the callback carries the
            // cookies set during the challenge.
            var cookies = string.Join("; ", challenge.Headers.GetValues("Set-Cookie").Select(e => e.Split(';')[0]));

            // The user signs in on WeiXin, which sends the browser back with a code.
            async Task<HttpResponseMessage> CallBackAsync(string code)
            {
                // The state is escaped because it is put back into a query string.
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{SolutionHost.Solution}/callback/{scheme}?code={code}&state={Uri.EscapeDataString(state)}");
                request.Headers.Add("Cookie", cookies);
                return await _host.Client.SendAsync(request);
            }
            // An unknown code makes the server's token endpoint answer errcode 40029 with no
            // access_token, and the callback answers 409.
            Assert.Equal(409, (int)(await CallBackAsync("unknown")).StatusCode);
            var back = await CallBackAsync(Server.SignIn(user));
            Assert.Equal(302, (int)back.StatusCode);
            // The redirect's query carries lid, the provider's id, and a state that the client
            // later logs in with.
            var sso = QueryHelpers.ParseQuery(back.Headers.Location.ToString().Split('?')[1]);
            Assert.Equal(provider.ToString(), sso["lid"].ToString());

            // The new user's login name is the nickname the server returned, "Scheme " plus the
            // user id.
            var registered = Convert.ToInt32(_host.Scalar("SELECT id FROM tb_sys_user WHERE login_name = @p0", "Scheme " + user));
            // The claim ties that user to the open id, with the provider's id as the claim type.
            Assert.Equal(registered, Convert.ToInt32(_host.Scalar("SELECT user_id FROM tb_sys_identity_user_claim WHERE claim_type = @p0 AND claim_value = @p1", provider.ToString(), "open-" + user)));
            // The state handed back is the hash of a tb_sys_token row with target 1 owned by the
            // registered user.
            Assert.Equal(registered, Convert.ToInt32(_host.Scalar("SELECT user_id FROM tb_sys_token WHERE hash = @p0 AND target = 1", sso["state"].ToString())));

            // The client then logs in with that state (api/v1/account/login/{id}), which takes ILicenseHelper.
            await AssertStopsAtLicenceAsync($"api/v1/account/login/{provider}", new Dictionary<string, string> { ["sid"] = SolutionHost.Solution, ["state"] = sso["state"] });
        }
    }
}
