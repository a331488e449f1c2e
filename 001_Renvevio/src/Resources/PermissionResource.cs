/*
 * A permission entry pairing an optional role with an optional department, each given by id and
 * name, and nested into a tree through Children.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class PermissionResource {
        public int Id { get; set; }
        public  int? RoleId { get; set; }
        public string RoleName { get; set; }
        public int? DeptId { get; set; }
        public string DeptName { get; set; }
        public string DeptFullName { get; set; }
        
        public IList<PermissionResource> Children { get; set; }
    }
}
