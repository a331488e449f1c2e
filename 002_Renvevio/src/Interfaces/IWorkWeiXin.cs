using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Refit;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 企业微信API接口
    /// </summary>
    public interface IWorkWeiXin
    {
        /// <summary>
        /// 获取access_token
        /// </summary>
        /// <param name="corpkey">企业ID</param>
        /// <param name="cropsecret">应用的凭证密钥</param>
        [Get("/cgi-bin/gettoken")]
        Task<JObject> GetAccessTokenAsync([AliasAs("corpid")] string corpkey, [AliasAs("corpsecret")] string cropsecret);

        /// <summary>
        /// 获取jsconfig的ticket
        /// </summary>
        [Get("/cgi-bin/get_jsapi_ticket")]
        Task<JObject> GetTicketAsync([AliasAs("access_token")] string token);

        /// <summary>
        /// 根据userid转换微信openid
        /// </summary>
        /// <param name="token">access_token</param>
        [Post("/cgi-bin/user/convert_to_openid")]
        Task<JObject> GetOpenIdAsync([AliasAs("access_token")] string token, [Body] WorkWeiXinId id);

        /// <summary>
        /// 通过openid获取userid
        /// </summary>
        [Post("/cgi-bin/user/convert_to_userid")]
        Task<JObject> GetUserIdAsync([AliasAs("access_token")] string token, [Body] WorkWeiXinId id);

        /// <summary>
        /// 获取访问者企业微信信息
        /// </summary>
        /// <param name="code">回调获取的用户code</param>
        /// <param name="token">access_token</param>
        [Get("/cgi-bin/user/getuserinfo")]
        Task<JObject> GetUserInfoAsync([AliasAs("code")] string code, [AliasAs("access_token")] string token);

        /// <summary>
        /// 发送企业微信应用消息
        /// </summary>
        /// <param name="message">微信支持的格式</param>
        /// <param name="token">令牌</param>
        [Post("/cgi-bin/message/send")]
        Task<JObject> SendMessageAsync([AliasAs("access_token")] string token, [Body] WorkWeiXinMessage message);

        /// <summary>
        /// 获取部门列表
        /// </summary>
        /// <param name="token">令牌</param>
        /// <param name="id">部门id。获取指定部门及其下的子部门（以及子部门的子部门等等，递归）</param>
        [Get("/cgi-bin/department/list")]
        Task<JObject> GetDepartmentListAsync([AliasAs("access_token")] string token, [AliasAs("id")] string id);

        /// <summary>
        /// 获取部门成员
        /// </summary>
        /// <param name="token">令牌</param>
        /// <param name="id">部门id</param>
        /// <param name="fetch">是否遍历子部门</param>
        [Get("/cgi-bin/user/simplelist")]
        Task<JObject> GetUserSimpleListAsync([AliasAs("access_token")] string token, [AliasAs("department_id")] int id, [AliasAs("fetch_child")] int fetch);

        /// <summary>
        /// 获取部门成员详情
        /// </summary>
        /// <param name="token">令牌</param>
        /// <param name="id">部门id</param>
        /// <param name="fetch">是否遍历子部门</param>
        [Get("/cgi-bin/user/list")]
        Task<JObject> GetUserListAsync([AliasAs("access_token")] string token, [AliasAs("department_id")] int id, [AliasAs("fetch_child")] int fetch);
    }
}
