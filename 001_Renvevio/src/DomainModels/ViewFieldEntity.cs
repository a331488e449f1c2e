using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One output column of a view. FieldId links it to the column of a combined view it fills.
    /// </summary>
    public class ViewFieldEntity : TableColumnEntity
    {
        public string RawExpression { get; set; }
        public byte[] AstExpression { get; set; }
        public int Type { get; set; }
        public int FieldId { get; set; }

        /// <summary>
        /// Alias given to the column in the built query; not stored.
        /// </summary>
        [NotMapped]
        public string Column { get; set; }

        /// <summary>
        /// DataRowState value of the edit, 2 (unchanged) by default; not stored.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        private IExpressionInfo _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new ViewFieldEntityExpressionInfo(this));
        }

        /// <summary>
        /// Only the Column part is stored.
        /// </summary>
        private class ViewFieldEntityExpressionInfo : ExpressionInfoBase<ViewFieldEntity>
        {
            public ViewFieldEntityExpressionInfo(ViewFieldEntity entity) : base(entity)
            {
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Column)
                {
                    Entity.AstExpression = value;
                }
            }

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
    }
}
