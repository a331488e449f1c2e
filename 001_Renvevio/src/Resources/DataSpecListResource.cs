/*
 * Defines a list data spec: its type, name and option flags, paging and top-row limits, tree and
 * auto-query settings, and the columns, source tables and source relations it uses.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources {
    public class DataSpecListResource {
        public int Id { get; set; }


        /// <summary>
        /// Type and most flags are nullable, so a value missing from incoming JSON stays null
        /// rather than turning into 0 or false.
        /// </summary>
        public int? Type { get; set; }

        public string Name { get; set; }

        public bool? Distinct { get; set; }
        public bool? ResultEdit { get; set; }

        public string RawFilter { get; set; }
        public bool? State { get; set; }
        public bool? Single { get; set; }
        public bool? ShowAll { get; set; }
        public int? TopValue { get; set; }
        public bool? ResultOneRow { get; set; }
        public bool? Paging { get; set; }

        public string TreeField { get; set; }
        public string TreeSpec { get; set; }

        public string AutoQuery { get; set; }

        /// <summary>
        /// Newtonsoft.Json ignores both Filter and Expression, so JSON carries RawFilter and has no
        /// field for Expression.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }

        [JsonIgnore]
        public string Expression { get; set; }

        public IList<DataSpecListFieldResource> Columns { get; set; }

        public IList<SourceTableResource> Sources { get; set; }

        public IList<SourceRelationResource> Relations { get; set; }
    }
}
