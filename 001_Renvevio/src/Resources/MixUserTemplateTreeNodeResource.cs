/*
 * Template tree node with operation type, mobile icon and open mode, and a MutableAdd string.
 * Children is declared new, so code typed as MixTreeNodeResource sees the base list instead.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class MixUserTemplateTreeNodeResource : MixTreeNodeResource {
        public int OperationType { get; set; }
        public int MobileIconId { get; set; }
        public int MobileOpenMode { get; set; }
        public string MutableAdd { get; set; }
        public new IList<MixUserTemplateTreeNodeResource> Children { get; set; }
    }
}
