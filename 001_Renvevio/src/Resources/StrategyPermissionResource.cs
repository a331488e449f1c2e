/*
 * Ties a permission to one department by id and name, with a front display flag.
 */
namespace Renvevio.Resources
{
    public class StrategyPermissionResource
    {
        public int Id { get; set; }
        public int PermissionId { get; set; }
        public bool FrontDisplay { get; set; }
        public int DeptId { get; set; }
        public string DeptName { get; set; }
    }
}
