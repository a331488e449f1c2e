using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// 导出格式类型
    /// </summary>
    [Flags]
    public enum ExportType
    {
        /// <summary>
        /// 无
        /// </summary>
        None = 0x0,
        /// <summary>
        /// pdf
        /// </summary>
        Pdf = 0x1,
        /// <summary>
        /// excel
        /// </summary>
        Excel = 0x2,
    }
}
