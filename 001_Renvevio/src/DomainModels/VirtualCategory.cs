namespace Renvevio.DomainModels
{
    /// <summary>
    /// Negative ids for categories that are not stored, so they never clash with real positive ids.
    /// </summary>
    public class VirtualCategory
    {
        /// <summary>
        /// Root is -1 and its parent is -2, so walking up from the root stops.
        /// </summary>
        public const int Root = -1;

        public const int RootParent = -2;

        /// <summary>
        /// 资料库
        /// </summary>
        public const int PublicData = -1000;

        /// <summary>
        /// 统计数据表
        /// </summary>
        public const int DataView = -1001;

        /// <summary>
        /// 外部数据集
        /// </summary>
        public const int ExternalData = -1002;

        /// <summary>
        /// 系统报表
        /// </summary>
        public const int SystemData = -1003;

        /// <summary>
        /// API报表
        /// </summary>
        public const int ApiData = -1004;
    }
}
