using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Links a workflow to a permission. The department and role fields are not stored and are
    /// filled from PermissionId by other code.
    /// </summary>
    public class WorkFlowPermissionEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int WorkFlowId { get; set; }
        public int PermissionId { get; set; }

        [NotMapped]
        public int DeptId { get; set; }

        [NotMapped]
        public string DeptName { get; set; }

        [NotMapped]
        public int RoleId { get; set; }

        [NotMapped]
        public string RoleName { get; set; }
    }
}
