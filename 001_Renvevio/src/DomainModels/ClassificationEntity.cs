namespace Renvevio.DomainModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 分类树
    /// </summary>
    public class ClassificationEntity : NotificationEntityBase
    {
        /// <summary>
        /// 主键
        /// </summary>
        public System.Int32 Id { set; get; }
        /// <summary>
        /// 所属资料库
        /// </summary>
        public System.Int32 Owner { set; get; }
        /// <summary>
        /// 状态
        /// </summary>
        public System.Boolean State { set; get; }
        /// <summary>
        /// 名称
        /// </summary>
        public System.String Name { set; get; }

        /// <summary>
        /// 显示顺序
        /// </summary>
        public System.Int32 Seq { get; set; }

        /// <summary>
        /// Not a column. The tree nodes are attached by the caller.
        /// </summary>
        [NotMapped]
        public IList<ClassificationNodeEntity> Nodes { set; get; }
    }
}
