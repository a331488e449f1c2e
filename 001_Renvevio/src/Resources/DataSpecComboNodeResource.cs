/*
 * One combo item with an owner id, a sequence number and a state flag.
 */
namespace Renvevio.Resources {
    public class DataSpecComboNodeResource {
        public int Id { get; set; }
        public string Item { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
    }
}
