/*
 * One field of a chart data source that ties a series id to an expression, with order, sort and
 * hidden settings.
 */
namespace Renvevio.Resources {
    public class StrategyChartSourceFieldResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public string SeriesId { get; set; }
        /// <summary>
        /// Unlike the data spec field classes, Expression has no JsonIgnore here, so both
        /// Expression and RawExpression are serialized.
        /// </summary>
        public string Expression { get; set; }
        public string RawExpression { get; set; }

        public int OrderBy { get; set; }
        public bool Hidden { get; set; }
    }
}
