/*
 * Holds one fill rule of a message template: the expression whose value goes into a target data
 * field, in front-end, raw and compiled form. Its adapter is created once per entity by
 * ExpressionInfo() and serves only the Column part, mapping it to Expression and AstExpression.
 * InformationEntity's adapter lists these adapters as its columns.
 */
namespace Renvevio.DomainModels
{
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 工作信息定义字段
    /// </summary>
    public class InformationFieldEntity : NotificationEntityBase
    {
        /// <summary>
        /// 字段主键
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 所属（资料空间ID）
        /// </summary>
        public int Owner { get; set; }

        /// <summary>
        /// 填充内容 名称/元字段+函数（‘’）
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// 原始表达式
        /// </summary>
        public string RawExpression { get; set; }

        /// <summary>
        /// Compiled form of Expression, kept under ExpressionPart.Column.
        /// </summary>
        public byte[] AstExpression { get; set; }

        /// <summary>
        /// 数据集字段
        /// </summary>
        public int FieldId { get; set; }

        /// <summary>
        /// 数据集字段名
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// 数据集字段原始字段
        /// </summary>
        public string FieldNativeName { get; set; }

        /// <summary>
        /// 不重复(0、1)
        /// </summary>
        public bool Unique { get; set; }

        /// <summary>
        /// 执行顺序
        /// </summary>
        public int? Seq { get; set; }

        /// <summary>
        /// 标记当前对象用于更新(2)、删除(3)
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        /// <summary>
        /// Cached adapter; the same instance is returned on each ExpressionInfo call.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new InformationFieldEntityExpressionInfo(this);
        }

        private class InformationFieldEntityExpressionInfo : ExpressionInfoBase<InformationFieldEntity>
        {
            public InformationFieldEntityExpressionInfo(InformationFieldEntity entity) : base(entity)
            {
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Only the Column part is stored; other parts are ignored.
                if (part == ExpressionPart.Column)
                {
                    Entity.AstExpression = value;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Column => Entity.AstExpression,
                    _ => null
                };

                // True only for a non-empty array; an empty one is still passed out but reports
                // false.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // The string form comes from Expression, not RawExpression; other parts give null,
                // and a null or empty Expression reports false.
                s = part switch
                {
                    ExpressionPart.Column => Entity.Expression,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
