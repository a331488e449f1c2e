/*
 * Minimal department view with an id, a name, a code and a permission id.
 */
namespace Renvevio.Resources {
    public class ShortDepartmentResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public int PermissionId { get; set; }

        public string Code { get; set; }
    }
}
