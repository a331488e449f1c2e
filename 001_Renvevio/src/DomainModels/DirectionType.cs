namespace Renvevio.DomainModels
{
    /// <summary>
    /// 工作流节点位置关系
    /// </summary>
    public enum DirectionType
    {
        /// <summary>
        /// 无
        /// </summary>
        None,
        /// <summary>
        /// 上
        /// </summary>
        Top,
        /// <summary>
        /// 下
        /// </summary>
        Bottom,
        /// <summary>
        /// 左
        /// </summary>
        Left,
        /// <summary>
        /// 右
        /// </summary>
        Right,
        /// <summary>
        /// 中间
        /// </summary>
        Between,
        /// <summary>
        /// 平行
        /// </summary>
        Center
    }
}
