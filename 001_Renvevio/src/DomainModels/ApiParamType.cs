namespace Renvevio.DomainModels
{
    /// <summary>
    /// How a parameter value is produced; values start at 1.
    /// </summary>
    public enum ApiParamType
    {
        /// <summary>
        /// 固定值
        /// </summary>
        Value = 1,
        /// <summary>
        /// 调用分钟数
        /// </summary>
        Date = 2,
        /// <summary>
        /// 调用Token
        /// </summary>
        Token = 3,
    }
}
