/*
 * Extends ASP.NET Core's IAuthenticationHandler with an explicit request-handling step returning
 * HandleRequestResult, plus calls to release the handler options and to update them from a JSON
 * object.
 */
using Microsoft.AspNetCore.Authentication;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Auth2.0请求
    /// </summary>
    public interface IExtAuthenticationHandler : IAuthenticationHandler
    {
        /// <summary>
        /// 处理认证响应
        /// </summary>
        /// <returns></returns>
        Task<HandleRequestResult> HandleRequestAsync();

        Task ReleaseOptionsAsync();
        Task UpdateOptionsAsync(JObject input);
    }
}
