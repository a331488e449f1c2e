/*
 * A node of a mixed tree that adds a type, order, state, hide flag, full path, strategy id and
 * typed children to TreeNodeBase.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class MixTreeNodeResource : TreeNodeBase {
        public int Type { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public bool Hide { get; set; }
        public string FullPath { get; set; }
        public int StrategyId { get; set; }
        public IList<MixTreeNodeResource> Children { get; set; }
    }
}
