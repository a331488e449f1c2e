using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A user account. Source tells where it came from (AccountSource: 0 local, 1 LDAP, 2
    /// DingTalk, 3 WorkWeChat); deleted users stay with IsDeleted set.
    /// </summary>
    public class UserEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string Avatar { get; set; }
        public bool State { get; set; }
        public bool IsDeleted { get; set; }
        public int Source { get; set; }
        public string OpenId { get; set; }
        public string LdapId { get; set; }
        public int Signature { get; set; }
        public int AccessFailedCount { get; set; }
        public DateTime? PasswordLastChanged { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Department the user belongs to, from tb_sys_user_org; not stored with the user.
        /// </summary>
        [NotMapped]
        public int DeptId { get; set; }
        [NotMapped]
        public string DeptName { get; set; }
        [NotMapped]
        public DepartmentEntity Department { get; set; }

        /// <summary>
        /// Role given with the department when a login provider registers the user; not stored.
        /// </summary>
        [NotMapped]
        public int RoleId { get; set; }

        /// <summary>
        /// Ids of the PermissionEntity rows the user holds (tb_sys_user_role); not stored here.
        /// </summary>
        [NotMapped]
        public int[] Permissions { get; set; }

        /// <summary>
        /// Roles named for the user by an import; not stored here.
        /// </summary>
        [NotMapped]
        public IList<RoleEntity> Roles { get; set; }
        // The import's comma-separated role names; not stored
        [NotMapped]
        public string RoleName { get; set; }
        // Not in tb_sys_user: stamped by the directory sync, kept in memory only
        [NotMapped]
        public DateTime? ModifyTime { get; set; }
    }
}
