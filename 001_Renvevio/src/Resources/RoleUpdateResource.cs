/*
 * Input for updating a role's name, state, sequence number and owner id.
 */
namespace Renvevio.Resources {
    public class RoleUpdateResource {
        public string Name { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public int Owner { get; set; }
    }
}
