/*
 * Defines the string keys for three private JWT claims, each prefixed p_.
 */
namespace WebApplication.Claims
{
    internal static class JwtPrivateClaimNames
    {
        public const string Sid = "p_sid";
        public const string Eid = "p_eid";
        public const string Uid = "p_uid";
    }
}
