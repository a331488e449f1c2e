using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// DataSheetEntity对应数据列类型
    /// </summary>
    public enum DataFieldType
    {
        /// <summary>
        /// Values are positional, so Unknown is 0 and new types go at the end.
        /// </summary>
        Unknown,
        Text,//字符
        Integer,//整数
        Numeric,//小数
        Datetime,//日期时间
        Image,//图片
        Attachment,//附件
        Boolean,//真假
        // Appended for the types the callers switch on beside the ones above
        Memo,
        Rich,
        Json,
        Identity,
        Icon,
        Link,
        List,
        Progress,
        ValueSelect,
        ValueMultiSelect,
        Decimal,
        Guid,
        Spec
    }
}
