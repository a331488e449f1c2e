/*
 * A department node with name, full name, code, path, order and flags, nested through Children;
 * its read-only Value repeats Id, so Newtonsoft.Json writes it on output and skips it on input.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class DepartmentResource {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Code { get; set; }
        public string DeptPath { get; set; }
        public int? Seq { get; set; }
        public bool State { get; set; }
        public bool Unit { get; set; }
        public bool IsEdit { get; set; }

        // 扩展属性
        public int Value => Id;

        public List<DepartmentResource> Children { get; set; }
    }
}
