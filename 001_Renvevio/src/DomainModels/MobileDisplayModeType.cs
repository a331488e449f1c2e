namespace Renvevio.DomainModels
{
    /// <summary>
    /// Mobile form layout: none, single column or multiple columns.
    /// </summary>
    public enum MobileDisplayModeType
    {
        /// <summary>
        /// 无
        /// </summary>
        None,
        /// <summary>
        /// 单列
        /// </summary>
        Basic,
        /// <summary>
        /// 多列
        /// </summary>
        Advanced
    }
}
