/*
 * Brief strategy entry with owner id, order, name, a front-display flag, a bindings string and a
 * display position code.
 */
namespace Renvevio.Resources {
    public class ShortStrategyResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }

        public bool FrontDisplay { get; set; }

        public string Bindings { get; set; }

        public int DispPosition { get; set; }
    }
}
