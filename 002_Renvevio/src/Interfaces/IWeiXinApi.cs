using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Refit;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// 微信公众平台API接口
    /// </summary>
    public interface IWeiXinApi
    {
        /// <summary>
        /// 获取access_token
        /// </summary>
        /// <param name="param">查询参数</param>
        /// <param name="type">获取方式</param>
        [Get("/cgi-bin/token")]
        Task<JObject> GetAccessTokenAsync([Query] WeiXinTokenQuery param, [AliasAs("grant_type")] string type = "client_credential");

        /// <summary>
        /// 获取jsconfig的ticket
        /// </summary>
        [Get("/cgi-bin/ticket/getticket")]
        Task<JObject> GetTicketAsync([AliasAs("access_token")] string token, [AliasAs("type")] string type = "jsapi");

        /// <summary>
        /// 获取消息模板
        /// </summary>
        /// <param name="token">access_token</param>
        [Get("/cgi-bin/template/get_all_private_template")]
        Task<JObject> GetMessageTemplateListAsync([AliasAs("access_token")] string token);

        /// <summary>
        /// 发送模板消息
        /// </summary>
        /// <param name="token">access_token</param>
        /// <param name="message">消息对象</param>
        [Post("/cgi-bin/message/template/send")]
        Task<JObject> SendTemplateMessageAsync([AliasAs("access_token")] string token, [Body] WeiXinTemplateMessage message);

        /// <summary>
        /// 授权的 access_token
        /// </summary>
        /// <param name="param">查询参数</param>
        /// <param name="type">获取方式</param>
        [Get("/sns/oauth2/access_token")]
        Task<JObject> GetAuthorizationAccessTokenAsync([Query] WeiXinCodeQuery param, [AliasAs("grant_type")] string type = "authorization_code");
    }
}
