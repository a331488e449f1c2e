/*
 * Adds to IAuthenticationService a call that handles the request in an HttpContext for the scheme
 * identified by the given names, returning a HandleRequestResult.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface IExtAuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// 处理认证响应
        /// </summary>
        /// <returns></returns>
        Task<HandleRequestResult> HandleRequestAsync(HttpContext context, params string[] names);
    }
}
