/*
 * Describes a strategy with its display settings, layout, resources and bindings as strings, state
 * and mobile flags, a display position, and lists of its charts, data specs, links and data
 * sources.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class StrategyResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Setting, Layout, Resources and Bindings are plain strings, and nothing here parses them.
        /// </summary>
        public string Setting { get; set; }
        public string Color { get; set; }
        public string Background { get; set; }
        public bool Border { get; set; }
        public bool AutoSize { get; set; }
        public string Remark { get; set; }
        public string Layout { get; set; }
        public string Resources { get; set; }
        public bool State { get; set; }
        public bool Mobile { get; set; }
        public string Bindings { get; set; }

        public int DispPosition { get; set; }

        public IList<StrategyChartResource> Charts { get; set; }

        public IList<StrategyDataSpecResource> DataSpecs { get; set; }

        public IList<StrategyLinkResource> Links { get; set; }

        public IList<StrategyChartSourceResource> DataLists { get; set; }
    }
}
