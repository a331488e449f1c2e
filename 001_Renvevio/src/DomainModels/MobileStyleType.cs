namespace Renvevio.DomainModels
{
    /// <summary>
    /// Extra mobile view: history or statistics.
    /// </summary>
    public enum MobileStyleType
    {
        None,
        /// <summary>
        /// 历史记录
        /// </summary>
        History,
        /// <summary>
        /// 统计信息
        /// </summary>
        Report
    }
}
