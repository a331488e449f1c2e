using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A permission (role in a department) given to a user.
    /// </summary>
    public class UserPermissionEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int PermissionId { get; set; }
        public int UserId { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
