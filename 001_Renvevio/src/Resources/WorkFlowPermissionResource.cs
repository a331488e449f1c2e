/*
 * Links one permission id to one department and its name.
 */
namespace Renvevio.Resources
{
    public class WorkFlowPermissionResource
    {
        public int Id { get; set; }
        public int PermissionId { get; set; }
        public int DeptId { get; set; }
        public string DeptName { get; set; }
    }
}
