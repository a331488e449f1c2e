/*
 * Wraps an IdentityModel token client: TryInitialize sets it up against an authority, and
 * IsInitialize reports whether setup succeeded before tokens are requested or revoked.
 */
using IdentityModel.Client;
using System.Threading.Tasks;

namespace WebApplication.IdentityServer
{
    public interface IIdentityServer
    {
        bool IsInitialize();
        Task TryInitialize(string authority, bool ishttps);
        Task<TokenResponse> RequestTokenAsync(TokenRequest request);
        Task<TokenRevocationResponse> RevokeTokenAsync(TokenRevocationRequest request);
    }
}
