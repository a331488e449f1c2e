/*
 * Carries a role id and the department ids to remove.
 */
namespace WebApplication.ResourcesRequest
{
    public class TemplatePermissionDeleteRequest
    {
        public int RoleId { get; set; }
        public int[] Depts { get; set; }
    }
}
