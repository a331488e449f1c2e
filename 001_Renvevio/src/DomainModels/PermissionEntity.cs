/*
 * Holds one role-in-department assignment: a key, optional role and department ids, the creator
 * and a creation date; everything else is display data held in memory, including Children, a list
 * of the same type for building a tree.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A role held in a department (tb_sys_role_org); users get it through UserPermissionEntity.
    /// </summary>
    public class PermissionEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int? RoleId { get; set; }
        public int? DeptId { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Entity Framework Core leaves every [NotMapped] property out of the table, so these stay
        /// empty after loading until code fills them.
        /// </summary>
        [NotMapped]
        public string RoleName { get; set; }
        [NotMapped]
        public string DeptName { get; set; }
        [NotMapped]
        public string DeptFullName { get; set; }
        [NotMapped]
        public string Code { get; set; }
        // Not in tb_sys_role_org
        [NotMapped]
        public string Name { get; set; }
        [NotMapped]
        public string Law { get; set; }
        [NotMapped]
        public string Decription { get; set; }
        [NotMapped]
        public System.Collections.Generic.IList<PermissionEntity> Children { get; set; }
    }
}
