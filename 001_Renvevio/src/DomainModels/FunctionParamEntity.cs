/*
 * Holds one function parameter row: its id, owning id, integer type code and description.
 */
namespace Renvevio.DomainModels
{
    public class FunctionParamEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        public int Owner { get; set; }

        //##参数类型
        public int Type { get; set; }

        //##参数描述
        public string Name { get; set; }
        #endregion
    }
}
