/*
 * Configures one data source of a chart: distinct, top-value and filter query settings, title,
 * text, header and stripe styling, display, scroll speed and page size, plus its source tables,
 * relations, columns, sort orders and a template connection as its action.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class StrategyChartSourceResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public int ChartId { get; set; }
        public bool Distinct { get; set; }
        public int TopValue { get; set; }

        /// <summary>
        /// Filter has no JsonIgnore here, so Filter and RawFilter are both read from and written to
        /// JSON.
        /// </summary>
        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public string IndexId { get; set; }

        public string TitleStyle { get; set; }
        public string TextStyle { get; set; }
        public string Size { get; set; }
        public bool TitleVisible { get; set; }
        public bool AutoScroll { get; set; }

        public string HeaderStyle { get; set; }
        public string StripeColor { get; set; }
        public bool Border { get; set; }

        public string Display { get; set; }
        public int Speed { get; set; }
        public int PageSize { get; set; }

        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }
        public IList<StrategyChartSourceFieldResource> Columns { get; set; }
        public IList<StrategyChartSourceSortOrderResource> SortOrders { get; set; }

        public TemplateConnectResource Action { get; set; }
    }
}
