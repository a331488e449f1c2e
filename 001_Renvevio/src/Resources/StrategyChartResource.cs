/*
 * A strategy chart with owner id, order, name, index id and origin, its chart options held as a
 * string, and the list of data sources that feed it.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class StrategyChartResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public string IndexId { get; set; }

        public string Origin { get; set; }

        public string ChartOption { get; set; }

        public IList<StrategyChartSourceResource> DataSources { get; set; }
    }
}
