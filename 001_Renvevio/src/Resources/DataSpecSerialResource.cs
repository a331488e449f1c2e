/*
 * Configures a serial number spec: prefix, system type, date type, sequence length and start
 * value, save and reuse options, a state, an Advanced flag and a list of rules.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class DataSpecSerialResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }

        public int? SystemType { get; set; }

        /// <summary>
        /// ShortDataSpecSerialResource turns DateType codes 6 to 11 into date format strings for
        /// display.
        /// </summary>
        public int DateType { get; set; }
        public int SeqLength { get; set; }
        public int SeqStart { get; set; }
        public bool IsSaveActive { get; set; }
        public bool Reuse { get; set; }
        public int ReuseType { get; set; }

        public bool State { get; set; }

        public bool Advanced { get; set; }

        public IList<DataSpecSerialRuleResource> Rules { get; set; }
    }
}
