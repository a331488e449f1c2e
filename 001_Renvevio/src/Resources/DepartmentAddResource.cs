/*
 * Input for adding a named department under a parent id at a given sequence position.
 */
namespace Renvevio.Resources {
    public class DepartmentAddResource {
        public int ParentId { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
    }
}
