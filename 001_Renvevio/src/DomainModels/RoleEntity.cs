using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A role; roles form a tree through Owner.
    /// </summary>
    public class RoleEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
