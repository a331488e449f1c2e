// Stand-in for the DingTalk, WeiXin (official account) and WorkWeiXin open platform servers, which
// can't be reached here: an HttpListener on a free 127.0.0.1 port answering only the calls the
// program makes (IDingTalkApi, IWeiXinApi, IWorkWeiXin, the DingTalk client of stubs/DingTalk and
// the WeChat log-in scheme). It knows the apps and users it is told about, issues access tokens,
// tickets and one-time log-in codes and checks them; anything else gets an errcode answer as the
// platforms give it. The three platforms' paths differ, so one server serves them all.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OpenPlatforms
{
    /// <summary>
    /// Keeps every app, user, log-in code and token in memory for as long as the object lives, and
    /// none of them lapses: the expires_in of 7200 it sends back is never enforced, unlike the
    /// platforms, where an access token stops working once that time has passed.
    /// </summary>
    public sealed class OpenPlatformServer : IDisposable
    {
        private sealed class User
        {
            public string Id, OpenId, Name;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _apps = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, User> _users = new ConcurrentDictionary<string, User>();
        private readonly ConcurrentDictionary<string, User> _codes = new ConcurrentDictionary<string, User>();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, User> _userTokens = new ConcurrentDictionary<string, User>();
        private readonly ConcurrentDictionary<string, string> _templates = new ConcurrentDictionary<string, string>();

        public OpenPlatformServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>An app (DingTalk appkey, WeiXin appid, WorkWeiXin corpid) and its secret.</summary>
        public void AddApp(string id, string secret) => _apps[id] = secret;

        /// <summary>A user: the platform's user id, the open id (WeiXin openid, DingTalk unionid) and name.</summary>
        public void AddUser(string id, string openId, string name) => _users[id] = new User { Id = id, OpenId = openId, Name = name };

        /// <summary>A message template of the official account; returns its id.</summary>
        public string AddTemplate(string title) => _templates.GetOrAdd(title, _ => Guid.NewGuid().ToString("N"));

        /// <summary>The user signs in on the platform: a one-time code for the app to exchange.</summary>
        public string SignIn(string userId)
        {
            var code = Guid.NewGuid().ToString("N");
            _codes[code] = _users[userId];
            return code;
        }

        /// <summary>The app an access token was issued to, null for one never issued.</summary>
        public string AppOf(string token) => token != null && _tokens.TryGetValue(token, out var app) ? app : null;

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Query keys are case-sensitive, as the platforms read them.
                var query = new Dictionary<string, string>();
                foreach (var pair in context.Request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty;
                }
                var answer = Answer(context.Request.Url.AbsolutePath, k => query.TryGetValue(k, out var v) ? v : null, body.Length > 0 ? JObject.Parse(body) : new JObject());
                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string path, Func<string, string> q, JObject body)
        {
            User user;
            switch (path)
            {
                case "/gettoken": return Token(q("appkey"), q("appsecret"));
                case "/cgi-bin/token": return Token(q("appid"), q("secret"));
                case "/cgi-bin/gettoken": return Token(q("corpid"), q("corpsecret"));
                case "/cgi-bin/ticket/getticket":
                case "/cgi-bin/get_jsapi_ticket":
                    return AppOf(q("access_token")) == null ? Error(40014, "invalid access_token") : Ok(new JObject { ["ticket"] = Guid.NewGuid().ToString("N"), ["expires_in"] = 7200 });
                case "/cgi-bin/template/get_all_private_template":
                    if (AppOf(q("access_token")) == null) return Error(40014, "invalid access_token");
                    var list = new JArray();
                    foreach (var t in _templates) list.Add(new JObject { ["template_id"] = t.Value, ["title"] = t.Key });
                    return new JObject { ["template_list"] = list };
                case "/user/getuserinfo":
                case "/cgi-bin/user/getuserinfo":
                    if (AppOf(q("access_token")) == null) return Error(40014, "invalid access_token");
                    if (!_codes.TryRemove(q("code") ?? string.Empty, out user)) return Error(40029, "invalid code");
                    return Ok(new JObject { [path == "/user/getuserinfo" ? "userid" : "UserId"] = user.Id });
                case "/cgi-bin/user/convert_to_openid":
                    if (AppOf(q("access_token")) == null) return Error(40014, "invalid access_token");
                    return _users.TryGetValue(body.Value<string>("userid") ?? string.Empty, out user) ? Ok(new JObject { ["openid"] = user.OpenId }) : Error(60111, "userid not found");
                case "/sns/getuserinfo_bycode":
                    // Signed with the log-in app's secret: HmacSHA256 of the timestamp, base64.
                    if (!_apps.TryGetValue(q("accessKey") ?? string.Empty, out var secret) || q("signature") != Sign(secret, q("timestamp") ?? string.Empty)) return Error(853002, "invalid signature");
                    if (!_codes.TryRemove(body.Value<string>("tmp_auth_code") ?? string.Empty, out user)) return Error(40078, "invalid tmp_auth_code");
                    return Ok(new JObject { ["user_info"] = new JObject { ["unionid"] = user.OpenId, ["nick"] = user.Name } });
                case "/user/getUseridByUnionid":
                    if (AppOf(q("access_token")) == null) return Error(40014, "invalid access_token");
                    foreach (var u in _users.Values) if (u.OpenId == q("unionid")) return Ok(new JObject { ["userid"] = u.Id });
                    return Error(60121, "unionid not found");
                case "/sns/oauth2/access_token":
                    if (!_apps.TryGetValue(q("appid") ?? string.Empty, out secret) || secret != q("secret")) return Error(40125, "invalid appsecret");
                    // A code taken here is removed on first use, as on WeiXin, but an unused one
                    // never lapses, unlike WeiXin, where a log-in code expires after a few
                    // minutes.
                    if (!_codes.TryRemove(q("code") ?? string.Empty, out user)) return Error(40029, "invalid code");
                    var token = Guid.NewGuid().ToString("N");
                    _userTokens[token] = user;
                    return new JObject { ["access_token"] = token, ["expires_in"] = 7200, ["openid"] = user.OpenId, ["scope"] = "snsapi_login" };
                case "/sns/userinfo":
                    if (!_userTokens.TryGetValue(q("access_token") ?? string.Empty, out user) || user.OpenId != q("openid")) return Error(40003, "invalid openid");
                    return new JObject { ["openid"] = user.OpenId, ["nickname"] = user.Name };
                default: return Error(404, "no such api: " + path);
            }
        }

        private JObject Token(string app, string secret)
        {
            if (app == null || !_apps.TryGetValue(app, out var known) || known != secret) return Error(40001, "invalid credential");
            var token = Guid.NewGuid().ToString("N");
            // Each call issues a new token and the earlier ones stay valid, unlike WeiXin, where
            // fetching a new access_token makes the previous one stop working after a short
            // overlap.
            _tokens[token] = app;
            return Ok(new JObject { ["access_token"] = token, ["expires_in"] = 7200 });
        }

        private static string Sign(string secret, string timestamp)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp)));
        }

        private static JObject Ok(JObject answer)
        {
            answer.AddFirst(new JProperty("errmsg", "ok"));
            answer.AddFirst(new JProperty("errcode", 0));
            return answer;
        }

        private static JObject Error(int code, string message) => new JObject { ["errcode"] = code, ["errmsg"] = message };
    }
}
