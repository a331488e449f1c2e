/*
 * Holds one output column of a warning: its field id and type, a text expression with raw and
 * byte-array AST forms, and its ordering. WarningEntity's adapter reaches it through
 * ExpressionInfo. This class's own adapter answers only for ExpressionPart.Column, which it maps
 * to Expression and AstExpression.
 */
namespace Renvevio.DomainModels
{
    public class WarningFieldEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int FieldId { get; set; }

        public string FieldName { get; set; }

        public int FieldType { get; set; }

        public string Expression { get; set; }

        public string RawExpression { get; set; }

        public byte[] AstExpression { get; set; }

        public int? Seq { get; set; }

        public int SortOrder { get; set; }

        #region ExpressionInfo

        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            // Cached after the first call, so repeated walks of a warning's columns reuse one
            // adapter per column.
            return _expressionInfo ??= new WarningFieldEntityExpressionInfo(this);
        }

        private class WarningFieldEntityExpressionInfo : ExpressionInfoBase<WarningFieldEntity>
        {
            public WarningFieldEntityExpressionInfo(WarningFieldEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Parts other than Column are ignored, so a Filter or Master AST sent here is lost.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Column)
                {
                    Entity.AstExpression = value;
                }
            }

            /// <summary>
            /// True only for a non-empty array under Column. Any other part gives null and false.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part == ExpressionPart.Column ? Entity.AstExpression : null;
                return value != null && value.Length > 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part == ExpressionPart.Column ? Entity.Expression : null;
                return !string.IsNullOrEmpty(s);
            }
        }
        #endregion
    }
}
