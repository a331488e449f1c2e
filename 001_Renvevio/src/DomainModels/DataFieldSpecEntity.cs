namespace Renvevio.DomainModels
{
    /// <summary>
    /// 字段规则
    /// </summary>
    public class DataFieldSpecEntity : NotificationEntityBase
    {
        /// <summary>
        /// 规则ID
        /// </summary>
        public System.Nullable<System.Int32> SpecId { get; set; }

        /// <summary>
        /// 数据集字段
        /// </summary>
        public System.Int32 FieldId { get; set; }

        /// <summary>
        /// 数据集字段名
        /// </summary>
        public System.String FieldName { get; set; }

        /// <summary>
        /// 不重复(0、1)
        /// </summary>
        public System.Boolean Unique { get; set; }

        /// <summary>
        /// 唯一性校验规则名称
        /// </summary>
        public System.String SpecName { get; set; } = string.Empty;
    }
}
