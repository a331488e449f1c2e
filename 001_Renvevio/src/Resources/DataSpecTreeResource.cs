/*
 * Defines a tree data spec: its sub type and flags, a raw filter, the columns, source tables and
 * relations it draws on, and a spec id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources {
    public class DataSpecTreeResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SubType { get; set; }
        public bool MidEnable { get; set; }

        public bool? Distinct { get; set; }
        public bool? State { get; set; }

        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }

        public IList<DataSpecTreeFieldResource> Columns { get; set; }

        public IList<SourceTableResource> Sources { get; set; }

        public IList<SourceRelationResource> Relations { get; set; }

        public int SpecId { get; set; }

        /// <summary>
        /// Type starts at 2 for every new instance, and Newtonsoft.Json replaces it only when the
        /// incoming JSON contains Type.
        /// </summary>
        public new int Type { get; set; } = 2;
    }
}
