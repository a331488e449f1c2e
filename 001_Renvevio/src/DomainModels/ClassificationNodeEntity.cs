namespace Renvevio.DomainModels
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 分类树节点
    /// </summary>
    public class ClassificationNodeEntity : NotificationEntityBase
    {
        /// <summary>
        /// 主键
        /// </summary>
        public System.Int32 Id { set; get; }

        /// <summary>
        /// 所属分类装置
        /// </summary>
        public System.Int32 Owner { set; get; }

        /// <summary>
        /// 数据字段名称
        /// </summary>
        public System.Nullable<int> ValueFieldId { set; get; }

        /// <summary>
        /// 显示顺序
        /// </summary>
        public System.Int32 Seq { get; set; }

        /// <summary>
        /// 排序字段
        /// </summary>
        public System.Nullable<System.Int32> OrderFieldId { set; get; }

        /// <summary>
        /// 排序
        /// </summary>
        public System.Int32 SortOrder { set; get; }

        /// <summary>
        /// 表ID
        /// </summary>
        [NotMapped]
        public Int32 TableId { set; get; }
        /// <summary>
        /// 表名称
        /// </summary>
        [NotMapped]
        public String TableName { set; get; }
        /// <summary>
        /// 值字段名称
        /// </summary>
        [NotMapped]
        public String ValueFieldName { set; get; }
        /// <summary>
        /// 排序字段名称
        /// </summary>
        [NotMapped]
        public String OrderFieldName { set; get; }
        /// <summary>
        /// 标记当前对象用于更新(2)、删除(3)
        /// </summary>
        [NotMapped]
        public System.Int32 RowState { get; set; } = 2;
    }
}
