using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// The handler of a scheme added at runtime, initialized for the request; null when the scheme
    /// is unknown or not available.
    /// </summary>
    public interface IExtAuthenticationHandlerProvider
    {
        Task<IAuthenticationHandler> GetHandlerAsync(HttpContext context, string authenticationScheme);
    }
}
