using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// The department a user belongs to.
    /// </summary>
    public class UserOrgEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int DeptId { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
