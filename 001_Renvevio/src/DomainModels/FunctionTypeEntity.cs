/*
 * Groups functions under a typed category; the unmapped Children list must be filled by code, and
 * Entity Framework neither loads nor saves it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class FunctionTypeEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        ///函数类别
        public string Type { get; set; }

        ///类别名称
        public string Name { get; set; }

        #endregion

        #region 非数据库字段
        [NotMapped]
        public ICollection<FunctionEntity> Children { get; set; }
        #endregion
    }
}
