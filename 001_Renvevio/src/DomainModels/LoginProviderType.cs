namespace Renvevio.DomainModels
{
    /// <summary>
    /// 登录供应商
    /// </summary>
    public enum LoginProviderType
    {
        /// <summary>
        /// 本地账号
        /// </summary>
        NativeAccount = 0x00,

        /// <summary>
        /// 开发授权账号
        /// </summary>
        OAuth2 = 0x01,

        /// <summary>
        /// 微软账号
        /// </summary>
        MicrosoftAccount = 0x02,

        /// <summary>
        /// 微信账号
        /// </summary>
        WeChat = 0x03,

        /// <summary>
        /// Office365登录账号
        /// </summary>
        OpenIdConnect = 0x04,

        /// <summary>
        /// The built-in account log-in.
        /// </summary>
        System = NativeAccount,
    }
}
