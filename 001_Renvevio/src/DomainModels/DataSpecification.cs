namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据规范类别
    /// </summary>
    public enum DataSpecification
    {
        /// <summary>
        /// Positional values; append new kinds at the end to keep stored numbers valid.
        /// </summary>
        SystemVariable,//系统变量
        DropDown,//表列数据（下拉）
        Tree,//树形数据（树形选择）
        TableList,//字段组合（多列组合下拉）
        AutoNumbering,//自动编号
        Switch,//开关规范
        Datetime,//时间日期
        Check,//数据审核
        ProgressBar,//进度状态
        Score,//等级
        Location,
        // Appended from the callers, inferred
        QrCode,
        PrepayHandling
    }
}
