namespace Renvevio.DomainModels
{
    /// <summary>
    /// 导出数据字典格式类型
    /// </summary>
    public enum ExportDataDictionary
    {
        /// <summary>
        /// Excel
        /// </summary>
        Excel,

        /// <summary>
        /// 逗号分隔符号
        /// </summary>
        Csv,

        /// <summary>
        /// 制表符
        /// </summary>
        Txt,
    }
}
