/*
 * One department import row carrying its own code and name, a parent id, code and name, and a
 * creator id; State stays true unless the input sets it.
 */
namespace Renvevio.Resources {
    public class DepartmentImportResource {
        public string Code { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public string ParentCode { get; set; }
        public string ParentName { get; set; }
        public bool State { get; set; } = true;
        public int CreateUser { get; set; }
    }
}
