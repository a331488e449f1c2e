/*
 * Workflow tree node with a template id, a mobile icon id, a list of node ids and children typed
 * to this class.
 */
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class MixUserWorkFlowTreeNodeResource : MixTreeNodeResource {
        public int TemplateId { get; set; }
        public int MobileIconId { get; set; }
        public IList<int> Nodes { get; set; }
        public new IList<MixUserWorkFlowTreeNodeResource> Children { get; set; }
    }
}
