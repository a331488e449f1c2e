/*
 * Serves as IdentityServer's profile service and holds no state. It copies two optional values
 * from the raw token request into issued claims and reports every user as active.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Services;

namespace WebApplication.IdentityServer
{
    public class ProfileService : IProfileService
    {
        public ProfileService()
        {
        }

        public Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            // Every listed caller falls through to default, so the same logic runs whatever asks
            // for profile data.
            switch (context.Caller)
            {
                case "UserInfoEndpoint":
                case "ClaimsProviderIdentityToken":
                case "ClaimsProviderAccessToken":
                default:
                    // Raw holds the request's parameters, and Get yields null when sid is absent.
                    // Null, empty or whitespace-only values add no claim, so a request carrying
                    // neither parameter issues none.
                    var sid = context.ValidatedRequest.Raw.Get("sid");
                    if (!string.IsNullOrWhiteSpace(sid))
                    {
                        context.IssuedClaims.Add(new Claim("p_sid", sid));
                    }

                    var eid = context.ValidatedRequest.Raw.Get("eid");
                    if (!string.IsNullOrWhiteSpace(eid))
                    {
                        context.IssuedClaims.Add(new Claim("p_eid", eid));
                    }

                    break;
            }

            return Task.CompletedTask;
        }

        public Task IsActiveAsync(IsActiveContext context)
        {
            // All callers share the default branch, so the switch does not change the outcome.
            switch (context.Caller)
            {
                case "ResourceOwnerValidation":
                case "UserInfoRequestValidation":
                case "AuthorizationCodeValidation":
                case "AccessTokenValidation":
                case "RefreshTokenValidation":
                case "IdentityTokenValidation":
                case "AuthorizeEndpoint":
                case "DeviceCodeValidation":
                case "ExtensionGrantValidation":
                default:
                    break;
            }

            // This is set unconditionally, so this service never reports a subject as inactive.
            context.IsActive = true;

            return Task.CompletedTask;
        }
    }
}
