/*
 * Describes a selectable data type with a base type code, length, optional scale, default text,
 * match text, comment and an enabled State, using auto-properties with no notification.
 */
using System;

namespace Renvevio.DomainModels
{
    public class DataTypeEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        //类型名称
        public string Name { get; set; }

        //基础类型代码
        public int BaseType { get; set; }

        //类型长度
        public int Length { get; set; }

        /// <summary>
        /// Scale is nullable while Length is not, so a missing scale is null but a missing length
        /// reads as 0.
        /// </summary>
        public int? Scale { get; set; }

        //默认值
        public string Default { get; set; }

        //类型匹配
        public string Match { get; set; }

        //说明
        public string Comment { get; set; }

        //数据类型是否可用，不可用就无法选择
        public bool State { get; set; }

        /// <summary>
        /// Creator and creation time may both be null.
        /// </summary>
        public int? Creator { get; set; }

        public DateTime? CreateDate { get; set; }
        #endregion
    }
}
