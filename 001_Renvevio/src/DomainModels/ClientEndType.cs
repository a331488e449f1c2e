namespace Renvevio.DomainModels
{
    /// <summary>
    /// 客户端类型
    /// </summary>
    public enum ClientEndType
    {
        /// <summary>
        /// Kind of client that a request comes from.
        /// </summary>
        Desktop,
        Mobile
    }
}
