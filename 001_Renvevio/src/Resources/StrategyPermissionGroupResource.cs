/*
 * Ties a strategy to a role and a set of departments, with department ids as a list, their names
 * as one string, and a front display flag.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class StrategyPermissionGroupResource
    {
        public int Id { get; set; }
        public int StrategyId { get; set; }
        public IList<int> DeptId { get; set; }
        public string DeptNames { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public bool FrontDisplay { get; set; }
    }

}
