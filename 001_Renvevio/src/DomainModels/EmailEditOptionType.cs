using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 邮件编辑选项（全部还是部分）
    /// </summary>
    [Flags]
    public enum EmailEditOptionType
    {
        /// <summary>
        /// 无
        /// </summary>
        None = 0x0,

        /// <summary>
        /// 收件人
        /// </summary>
        Addressee = 0x1,

        /// <summary>
        /// 抄送
        /// </summary>
        Copy = 0x2,

        /// <summary>
        /// 主题
        /// </summary>
        Theme = 0x4,

        /// <summary>
        /// 正文
        /// </summary>
        Body = 0x8
    }
}
