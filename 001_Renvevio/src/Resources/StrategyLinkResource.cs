/*
 * Models strategy links as three nested levels: a link names its source and target, each link
 * holds targets with a filter, a drill flag and a destination, and each target holds nodes that
 * map a source field to a destination field. Each level carries its own id, owner and order.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class StrategyLinkResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int SourceId { get; set; }

        public int SourceType { get; set; }

        public string Source { get; set; }
        public int TargetId { get; set; }
        /// <summary>
        /// OpenType is a string here, whereas ShortTemplateConnectResource holds OpenType as an
        /// int.
        /// </summary>
        public string OpenType { get; set; }
        public bool State { get; set; }
        public IList<StrategyLinkTargetResource> Targets { get; set; }
    }

    public class StrategyLinkTargetNodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string FromField { get; set; }
        public int DestField { get; set; }
        public int DestType { get; set; }
        public string DestName { get; set; }
    }

    public class StrategyLinkTargetResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public bool Drill { get; set; }
        public int DestId { get; set; }
        public int TargetType { get; set; }
        public string InputParam { get; set; }
        public IList<StrategyLinkTargetNodeResource> Nodes { get; set; }
    }
}
