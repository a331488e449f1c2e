/*
 * Presents a data field as a tree node whose type tag is "field" and whose parent id reads back
 * the inherited Owner.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class NodeDataFieldResource:TreeNodeBase
    {
        public override string NodeType
        {
            get
            {
                return "field";
            }
        }
        /// <summary>
        /// ParentId has no setter, so Newtonsoft writes it out but cannot set it from JSON.
        /// </summary>
        public int ParentId
        {
            get
            {
                return Owner;
            }
        }
        public string Column { get; set; }
        public int DataType { get; set; }
        public int BaseType { get; set; }
        public int NormalizedId { get; set; }
    }
}
