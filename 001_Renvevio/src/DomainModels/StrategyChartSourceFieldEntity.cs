/*
 * Extends a table column with a SeriesId, a Hidden flag and a cached expression wrapper limited to
 * the Column part. That part's string form is the inherited Expression and its parsed form is
 * AstExpression.
 */
namespace Renvevio.DomainModels
{
    public class StrategyChartSourceFieldEntity : TableColumnEntity
    {
        public string SeriesId { get; set; }
        public string RawExpression { get; set; }
        public byte[] AstExpression { get; set; }
        public bool Hidden { get; set; }

        private class StrategyChartSourceFieldEntityExpressionInfo : ExpressionInfoBase<StrategyChartSourceFieldEntity>
        {
            public StrategyChartSourceFieldEntityExpressionInfo(StrategyChartSourceFieldEntity entity) : base(entity)
            {
            }
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Only the Column part writes AstExpression; other parts are ignored.
                if (part == ExpressionPart.Column)
                    Entity.AstExpression = value;
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part == ExpressionPart.Column ? Entity.AstExpression : null;
                // An empty array returns false just as null does, but value still holds that empty
                // array.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part == ExpressionPart.Column ? Entity.Expression : null;
                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            // Cached on the first call, so all callers share one wrapper bound to this field.
            return _expressionInfo ?? (_expressionInfo = new StrategyChartSourceFieldEntityExpressionInfo(this));
        }
    }
}
