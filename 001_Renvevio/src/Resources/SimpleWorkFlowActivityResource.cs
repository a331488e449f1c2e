namespace Renvevio.Resources
{
    /// <summary>
    /// Diagram node shape; Key identifies the node that links refer to through From and To.
    /// </summary>
    public class SimpleWorkFlowActivityResource
    {
        public int Id { get; set; }

        public int Owner { get; set; }
        /// <summary>
        /// 节点类型，对应SimpleWorkFlowActivityType
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// 节点标识
        /// </summary>
        public int Key { get; set; }
        /// <summary>
        /// 客户端展示用名称
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// 节点图标
        /// </summary>
        public string Figure { get; set; }
        /// <summary>
        /// 节点颜色
        /// </summary>
        public string Fill { get; set; }

        public string Loc { get; set; }
    }
}
