/*
 * Presents a data sheet as a tree node tagged "sheet", with ParentId taken from the inherited
 * Owner and its fields as NodeDataFieldResource children.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class NodeDataSheetResource:TreeNodeBase
    {
        public override string NodeType
        {
            get
            {
                return "sheet";
            }
        }
        /// <summary>
        /// Read-only: it always equals Owner, so changing Owner changes it.
        /// </summary>
        public int ParentId
        {
            get
            {
                return Owner;
            }
        }
        public string TableName { get; set; }
        public int Type { get; set; }

        public IList<NodeDataFieldResource> Children { get; set; }

    }
}
