/*
 * Describes one function entry with owner, order, state, expression, names, value and note, plus
 * an unmapped list of its parameters.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class FunctionEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        public int Owner { get; set; }

        public int Seq { get; set; }

        public bool State { get; set; }

        ///函数名称
        public string Expression { get; set; }

        public string Name { get; set; }

        ///函数表达式
        public string FunValue { get; set; }

        public string FunName { get; set; }

        public string Note { get; set; }

        #endregion

        #region 非数据库字段
        /// <summary>
        /// Null until code fills it; the parameters are neither loaded nor saved with the function.
        /// </summary>
        [NotMapped]
        public ICollection<FunctionParamEntity> Param { get; set; }
        #endregion
    }
}
