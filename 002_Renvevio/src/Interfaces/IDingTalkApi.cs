/*
 * Refit client for DingTalk server endpoints: each attribute gives a relative route, which
 * resolves against the base address set when the Refit client is built. AliasAs fixes the query
 * parameter name, and every call returns the raw JSON response as a JObject.
 */
using System.Threading.Tasks;
using Refit;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// https://ding-doc.dingtalk.com/doc#/serverapi2/pgoxpy/918e169a
    /// </summary>
    public interface IDingTalkApi
    {
        /// <summary>
        /// Exchanges appkey and appsecret for a token; the other calls take a token parameter sent
        /// as access_token.
        /// </summary>
        [Get("/gettoken")]
        Task<JObject> GetAccessTokenAsync([AliasAs("appkey")]string appkey, [AliasAs("appsecret")]string appsecret);

        [Get("/user/getuserinfo")]
        Task<JObject> GetUserInfoAsync([AliasAs("code")] string code, [AliasAs("access_token")]string token);

        /// <summary>
        /// With [Body], Refit serialises the message as the POST content, while the token stays in
        /// the query string.
        /// </summary>
        [Post("/topapi/message/corpconversation/asyncsend_v2")]
        Task<JObject> SendMessageAsync([AliasAs("access_token")]string token, [Body]DingTalkMessage message);

        [Get("/department/list")]
        Task<JObject> GetDepartmentListAsync([AliasAs("access_token")]string token, [AliasAs("id")]string id, [AliasAs("fetch_child")]bool child);

        [Get("/user/simplelist")]
        Task<JObject> GetUserSimplelistAsync([AliasAs("access_token")]string token, [AliasAs("department_id")]int id);

        [Get("/user/listbypage")]
        Task<JObject> GetUserlistAsync([AliasAs("access_token")]string token, [AliasAs("department_id")]int id,
            [AliasAs("offset")] int offset, [AliasAs("size")]int size);

        [Get("/department/get")]
        Task<JObject> GetDepartmentAsync([AliasAs("access_token")]string token, [AliasAs("id")]string id);
    }

}
