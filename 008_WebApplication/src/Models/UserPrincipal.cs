/*
 * Wraps an existing principal as a ClaimsPrincipal and attaches a UserContext profile, so one
 * object carries both the identity claims and the profile.
 */
using System.Security.Principal;
using Renvevio.DomainModels;
using System.Security.Claims;

namespace WebApplication.Models
{
    public class UserPrincipal : ClaimsPrincipal
    {
        public UserPrincipal(UserContext profile, IPrincipal principal) : base(principal)
        {
            Profile = profile;
        }
        public ClaimsPrincipal Principal => this;
        public UserContext Profile { get; }
    }
}
