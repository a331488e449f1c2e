using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 连接类型
    /// </summary>
    [Flags]
    public enum EndPointType
    {
        /// <summary>
        /// 命令行
        /// </summary>
        Console = 0x000,

        /// <summary>
        /// Each endpoint has its own bit so a combined value can list several.
        /// </summary>
        Application = 0x0001,

        /// <summary>
        /// 设计器
        /// </summary>
        Designer = 0x002,

        /// <summary>
        /// 手机端
        /// </summary>
        App = 0x004,

        /// <summary>
        /// 微信
        /// </summary>
        AppWeiXin = 0x008,

        /// <summary>
        /// 企业微信
        /// </summary>
        AppWorkWeiXin = 0x010,

        /// <summary>
        /// 钉钉
        /// </summary>
        AppDingDing = 0x020,

        /// <summary>
        /// 域
        /// </summary>
        Ldap = 0x040,
        // Appended from the callers (MonitorController's login buckets), inferred
        DashBoard = 0x080,
        SystemMonitor = 0x100,
    }
}
