/*
 * Describes one column of a list data spec: a display name, a sort setting, a default flag, a
 * sequence number and hide, query, mobile and classify flags.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources {
    public class DataSpecListFieldResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        /// <summary>
        /// Expression is kept out of JSON, so callers exchange only RawExpression.
        /// </summary>
        [JsonIgnore]
        public string Expression { get; set; }
        public string RawExpression { get; set; }

        public string Name { get; set; }

        public int OrderBy { get; set; }
        public bool Default { get; set; }

        public int Seq { get; set; }
        public bool Hide { get; set; }
        public bool Queryable { get; set; }
        public bool Mobile { get; set; }
        public bool Classify { get; set; }
    }
}
