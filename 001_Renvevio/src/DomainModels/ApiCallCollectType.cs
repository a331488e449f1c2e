namespace Renvevio.DomainModels
{
    /// <summary>
    /// Whether collected API data replaces existing rows or is appended.
    /// </summary>
    public enum ApiCallCollectType
    {
        /// <summary>
        /// 全量更新
        /// </summary>
        OverallUpdate,
        /// <summary>
        /// 增量更新
        /// </summary>
        AppendData
    }
}
