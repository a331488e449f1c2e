/*
 * Brief workflow with type, name, sequence text, owner and run state, holding its activities as
 * brief entries.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ShortWorkFlowResource
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Seq is a string here, while the other workflow resources hold it as an int.
        /// </summary>
        public string Seq { get; set; }

        public int Owner { get; set; }
        /// <summary>
        /// State==ture表示启动，否则停止
        /// </summary>
        public bool State { get; set; }
        /// <summary>
        /// 工作流活动集合
        /// </summary>
        public IList<ShortWorkFlowActivityResource> NodeDataArray { get; set; }
    }
}
