/*
 * A chart with an owner, sequence, name, index id, origin and chart option text, plus DataSources,
 * which [NotMapped] keeps out of its stored row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class StrategyChartEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public string IndexId { get; set; }
        public string Origin { get; set; }
        public string ChartOption { get; set; }
        [NotMapped]
        public ICollection<StrategyChartSourceEntity> DataSources { get; set; }

    }
}
