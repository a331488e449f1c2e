/*
 * Minimal user view with an id, a name, a department id and a state flag.
 */
namespace Renvevio.Resources {
    public class ShortUserResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DeptId { get; set; }
        public bool State { get; set; }
    }
}
