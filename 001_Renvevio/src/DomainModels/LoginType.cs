namespace Renvevio.DomainModels
{
    /// <summary>
    /// Channel used to sign in; positional values.
    /// </summary>
    public enum LoginType
    {
        /// <summary>
        /// 客户端登录
        /// </summary>
        Client,

        /// <summary>
        /// 微信登录
        /// </summary>
        WeChat,

        /// <summary>
        /// 企业微信登录
        /// </summary>
        WorkWeChat,

        /// <summary>
        /// 钉钉登录
        /// </summary>
        DingTalk
    }
}
