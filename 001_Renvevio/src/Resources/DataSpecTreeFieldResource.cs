/*
 * One column of a tree data spec with a name, ordering, an optional level, parent, child and show
 * flags, and an option string.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources {
    public class DataSpecTreeFieldResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        /// <summary>
        /// Expression is not serialized, so only RawExpression appears in JSON.
        /// </summary>
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }

        public string Name { get; set; }
        public int OrderBy { get; set; }
        public int Seq { get; set; }
        public int? Level { get; set; }

        public bool Parent { get; set; }
        public bool Child { get; set; }
        public bool Show { get; set; }
        public string Option { get; set; }
    }
}
