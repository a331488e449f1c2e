/*
 * Holds a string value with an id, a state flag and a string sub id.
 */
namespace Renvevio.Resources {
    public class MutableNameResource {
        public int Id { get; set; }
        public bool State { get; set; }
        public string SubId { get; set; }
        public string Value { get; set; }
    }
}
