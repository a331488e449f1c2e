namespace Renvevio.DomainModels
{
    /// <summary>
    /// A claim of a user, such as the id the user has at an outside login provider.
    /// </summary>
    public class IdentityUserClaimEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string ClaimType { get; set; }
        public string ClaimValue { get; set; }
    }
}
