/*
 * Full workflow definition: header fields, template, category path, and the chart as activity
 * nodes and direction links.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WorkFlowResource
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public int Seq { get; set; }

        public string Note { get; set; }

        public int Version { get; set; }

        public int Owner { get; set; }

        /// <summary>
        /// State==ture表示启动，否则停止
        /// </summary>
        public bool State { get; set; }

        /// <summary>
        /// Each activity in NodeDataArray also has its own TemplateId and TemplateName.
        /// </summary>
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }

        /// <summary>
        /// 工作流活动集合
        /// </summary>
        public IList<WorkFlowActivityResource> NodeDataArray { get; set; }
        /// <summary>
        /// 工作流流转路径集合
        /// </summary>
        public IList<WorkFlowDirectionResource> LinkDataArray { get; set; }

        /// <summary>
        /// CategoryPath holds int ids and is null until set.
        /// </summary>
        public IList<int> CategoryPath { get; set; }
    }
}
