/*
 * Carries a source permission id, a source template id and the target ids.
 */
namespace WebApplication.ResourcesRequest
{
    public class TemplatePermissionCreateRequest
    {
        public int FromPermission { get; set; }
        public int FromTemplate { get; set; }
        public int[] List { get; set; }
    }
}
