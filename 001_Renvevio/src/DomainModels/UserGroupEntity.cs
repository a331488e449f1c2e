namespace Renvevio.DomainModels
{
    /// <summary>
    /// The group a user belongs to, named by the resource type and id of the group.
    /// </summary>
    public class UserGroupEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int ResourceType { get; set; }
        public int ResourceId { get; set; }
    }
}
