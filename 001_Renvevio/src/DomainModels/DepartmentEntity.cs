using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A department of the organization tree. DeptPath holds the ids from the root, FullName the
    /// names; Unit marks a department that is a business unit.
    /// </summary>
    public class DepartmentEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Code { get; set; }
        public string DeptPath { get; set; }
        public int? Seq { get; set; }
        public bool State { get; set; }
        public bool? Unit { get; set; }
        public bool IsDeleted { get; set; }
        public string LdapId { get; set; }
        public string WorkWeChatId { get; set; }
        public string DingTalkId { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Parent while a tree read from an outside directory is built; not stored.
        /// </summary>
        [NotMapped]
        public DepartmentEntity Parent { get; set; }

        /// <summary>
        /// The parent's id in the outside directory; not stored.
        /// </summary>
        [NotMapped]
        public string ParentApi { get; set; }
        // Not in tb_sys_dept: filled by the directory sync, kept in memory only
        [NotMapped]
        public int ChiefUserId { get; set; }
        [NotMapped]
        public string Telephone { get; set; }
        [NotMapped]
        public string Resion { get; set; }
        [NotMapped]
        public DateTime? UpdateTime { get; set; }
    }
}
