/*
 * Simple workflow with id, type and name, holding its activities as nodes and its paths as links
 * for the chart.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class SimpleWorkFlowResource
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }
     
        /// <summary>
        /// 工作流活动集合
        /// </summary>
        public IList<SimpleWorkFlowActivityResource> NodeDataArray { get; set; }
        /// <summary>
        /// 工作流流转路径集合
        /// </summary>
        public IList<SimpleWorkFlowDirectionResource> LinkDataArray { get; set; }
    }
}
