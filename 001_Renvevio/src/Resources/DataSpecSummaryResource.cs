/*
 * Base shape for several short data spec views, holding an id, a type, an optional spec id and a
 * name.
 */
namespace Renvevio.Resources {
    public class DataSpecSummaryResource {
        public int Id { get; set; }
        public int Type { get; set; }
        public int? SpecId { get; set; }
        public string Name { get; set; }
    }
}
