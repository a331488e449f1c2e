// Stand-in for the DingTalk/TopSdk client SDK (not available here): only the members the core
// calls. Requests go over HTTP as the open API expects them; the server part of each address is
// replaced by the DINGTALK_SERVER_URL setting (environment variable) when it is set, so tests can
// point it at a local replacement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

namespace DingTalk.Api
{
    public abstract class DingTalkRequest<TResponse> where TResponse : DingTalkResponse
    {
        internal string HttpMethod { get; private set; } = "POST";

        public void SetHttpMethod(string method) => HttpMethod = method;

        internal abstract IDictionary<string, string> GetParameters();
    }

    public abstract class DingTalkResponse
    {
        [JsonProperty("errcode")]
        public long Errcode { get; set; }

        [JsonProperty("errmsg")]
        public string Errmsg { get; set; }

        [JsonIgnore]
        public string Body { get; set; }

        public bool IsError => Errcode != 0;
    }

    public class DefaultDingTalkClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Uri _serverUrl;

        /// <summary>
        /// Only the scheme, host and port of the setting are taken, so the path and query of
        /// serverUrl stay; the SDK client reads no such setting and calls the address as given.
        /// </summary>
        public DefaultDingTalkClient(string serverUrl)
        {
            var url = new UriBuilder(serverUrl);
            var setting = Environment.GetEnvironmentVariable("DINGTALK_SERVER_URL");
            if (!string.IsNullOrEmpty(setting))
            {
                var server = new Uri(setting);
                url.Scheme = server.Scheme;
                url.Host = server.Host;
                url.Port = server.Port;
            }
            _serverUrl = url.Uri;
        }

        /// <summary>Calls with an access token.</summary>
        public TResponse Execute<TResponse>(DingTalkRequest<TResponse> request, string accessToken) where TResponse : DingTalkResponse
            => Send(request, new Dictionary<string, string> { ["access_token"] = accessToken });

        /// <summary>Calls signed with an app key and secret (HmacSHA256 of the timestamp).</summary>
        public TResponse Execute<TResponse>(DingTalkRequest<TResponse> request, string accessKey, string accessSecret) where TResponse : DingTalkResponse
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(accessSecret ?? string.Empty));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp)));
            return Send(request, new Dictionary<string, string>
            {
                ["accessKey"] = accessKey,
                ["timestamp"] = timestamp,
                ["signature"] = signature,
            });
        }

        private TResponse Send<TResponse>(DingTalkRequest<TResponse> request, IDictionary<string, string> query) where TResponse : DingTalkResponse
        {
            var parameters = request.GetParameters().Where(e => e.Value != null).ToDictionary(e => e.Key, e => e.Value);
            var get = string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase);
            if (get)
            {
                foreach (var p in parameters) query[p.Key] = p.Value;
            }
            var url = new UriBuilder(_serverUrl)
            {
                Query = string.Join("&", query.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value ?? string.Empty)))
            }.Uri;

            using var message = new HttpRequestMessage(get ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, url);
            if (!get)
                message.Content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
            using var response = Http.SendAsync(message).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            TResponse result;
            try
            {
                result = JsonConvert.DeserializeObject<TResponse>(body);
            }
            catch (JsonException)
            {
                result = null;
            }
            result ??= Activator.CreateInstance<TResponse>();
            if (!response.IsSuccessStatusCode && result.Errcode == 0)
            {
                result.Errcode = (long)response.StatusCode;
                result.Errmsg = response.ReasonPhrase;
            }
            result.Body = body;
            return result;
        }
    }
}

namespace DingTalk.Api.Request
{
    using DingTalk.Api.Response;

    /// <summary>sns/getuserinfo_bycode: user information of a temporary login code.</summary>
    public class OapiSnsGetuserinfoBycodeRequest : DingTalk.Api.DingTalkRequest<OapiSnsGetuserinfoBycodeResponse>
    {
        public string TmpAuthCode { get; set; }

        internal override IDictionary<string, string> GetParameters()
            => new Dictionary<string, string> { ["tmp_auth_code"] = TmpAuthCode };
    }

    /// <summary>user/getUseridByUnionid: the organisation user id of a unionid.</summary>
    public class OapiUserGetUseridByUnionidRequest : DingTalk.Api.DingTalkRequest<OapiUserGetUseridByUnionidResponse>
    {
        public string Unionid { get; set; }

        internal override IDictionary<string, string> GetParameters()
            => new Dictionary<string, string> { ["unionid"] = Unionid };
    }
}

namespace DingTalk.Api.Response
{
    public class OapiSnsGetuserinfoBycodeResponse : DingTalk.Api.DingTalkResponse
    {
        [JsonProperty("user_info")]
        public UserInfoDomain UserInfo { get; set; }

        public class UserInfoDomain
        {
            [JsonProperty("unionid")]
            public string Unionid { get; set; }
        }
    }

    public class OapiUserGetUseridByUnionidResponse : DingTalk.Api.DingTalkResponse
    {
        [JsonProperty("userid")]
        public string Userid { get; set; }
    }
}
