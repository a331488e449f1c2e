/*
 * Strategy tree node that adds front-display and mobile flags and redeclares Children with its own
 * node type.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class MixUserStrategyTreeNodeResource : MixTreeNodeResource {
        public bool FrontDisplay { get; set; }
        public bool Mobile { get; set; }
        public new IList<MixUserStrategyTreeNodeResource> Children { get; set; }
    }
}
