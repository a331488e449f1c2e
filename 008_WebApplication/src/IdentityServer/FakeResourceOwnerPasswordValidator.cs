/*
 * Resource owner password validator that accepts a token request when its raw form parameters sid,
 * eid and uid are all present and not blank. It then issues a grant whose subject is uid, with
 * authentication method pwd and a p_eid claim.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer4.Validation;

namespace WebApplication.IdentityServer
{
    public class FakeResourceOwnerPasswordValidator : IResourceOwnerPasswordValidator
    {
        /// <summary>
        /// Validates the resource owner password credential
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public Task ValidateAsync(ResourceOwnerPasswordValidationContext context)
        {
            // result is the context's existing result object, so setting its fields marks the
            // request failed. Checks stop at the first gap, so a request lacking both sid and uid
            // reports only invalid_sid.
            var result = context.Result;
            var raw = context.Request.Raw;
            var sid = raw.Get("sid");
            if (string.IsNullOrWhiteSpace(sid))
            {
                result.IsError = true;
                result.Error = "invalid_sid";
                return Task.CompletedTask;
            }

            var eid = raw.Get("eid");
            if (string.IsNullOrWhiteSpace(eid))
            {
                result.IsError = true;
                result.Error = "invalid_eid";
                return Task.CompletedTask;
            }

            var uid = raw.Get("uid");
            if (string.IsNullOrWhiteSpace(uid))
            {
                result.IsError = true;
                result.Error = "invlaid_uid";
                return Task.CompletedTask;
            }

            var eidClaim = new Claim("p_eid", eid);
            context.Result = new GrantValidationResult(uid, "pwd", new []{ eidClaim });

            return Task.CompletedTask;
        }
    }
}
