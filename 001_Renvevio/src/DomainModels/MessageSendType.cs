using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 消息发送类型
    /// </summary>
    [Flags]
    public enum MessageSendType
    {
        /// <summary>
        /// 微信
        /// </summary>
        Wechat = 0x1,

        /// <summary>
        /// 企业微信
        /// </summary>
        WorkWechat = 0x2,

        /// <summary>
        /// 钉钉
        /// </summary>
        DingTalk = 0x4,

        /// <summary>
        /// 三种
        /// </summary>
        All = Wechat | WorkWechat | DingTalk,

        // Names the message sender uses for the same flags.
        Pending = 0,
        Weixin = Wechat,
        WorkWeixin = WorkWechat,
        Completed = All,
    }
}
