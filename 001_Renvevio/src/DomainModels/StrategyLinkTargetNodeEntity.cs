/*
 * Maps one source expression to a destination field of a link target. Its adapter is created once
 * by ExpressionInfo() and handles only the Column part, whose string form is FromField and whose
 * compiled form is AstExpression. StrategyLinkTargetEntity lists these adapters as its columns.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// 业务关联被关联节点
    /// </summary>
    public class StrategyLinkTargetNodeEntity : NotificationEntityBase
    {
        /// <summary>
        /// Cached adapter; null until ExpressionInfo is first called, then reused.
        /// </summary>
        private IExpressionInfo _expressionInfo;
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string FromField { get; set; }
        public byte[] AstExpression { get; set; }
        public int DestField { get; set; }
        public int DestType { get; set; }
        public string DestName { get; set; }
        public int SortOrder { get; set; }

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new StrategyLinkTargetNodeEntityExpressionInfo(this);
        }

        private class StrategyLinkTargetNodeEntityExpressionInfo : ExpressionInfoBase<StrategyLinkTargetNodeEntity>
        {
            public StrategyLinkTargetNodeEntityExpressionInfo(StrategyLinkTargetNodeEntity entity) : base(entity)
            {
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Only Column is stored; any other part leaves the entity unchanged.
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

                // True only when AstExpression holds at least one byte.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // FromField doubles as the string expression, so an empty FromField reads as no
                // expression.
                s = part switch
                {
                    ExpressionPart.Column => Entity.FromField,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
