/*
 * Pairs a role with a list of department ids and their names held as one text.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WorkFlowPermissionGroupResource
    {
        public int Id { get; set; }

        public IList<int> DeptId { get; set; }

        public string DeptNames { get; set; }

        public int RoleId { get; set; }

        public string RoleName { get; set; }
    }
}
