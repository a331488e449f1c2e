using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Groups permissions by role for display, with the role's departments gathered into DeptId and
    /// DeptNames.
    /// </summary>
    public class WorkFlowPermissionGroup
    {
        public int Id { get; set; }
        public int WorkflowId { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public IList<int> DeptId { get; set; }
        public string DeptNames { get; set; }
    }
}
