/*
 * Extends a table column with tree-specific flags and a cached expression wrapper that handles
 * only the Column part. That part's string form is the inherited Expression and its parsed form is
 * AstExpression.
 */
namespace Renvevio.DomainModels
{
    public class DataSpecTreeFieldEntity : TableColumnEntity
    {
        public string RawExpression { get; set; }

        /// <summary>
        /// SetAstExpression writes this for the Column part, and a null or zero-length array makes
        /// TryGetAstExpression return false.
        /// </summary>
        public byte[] AstExpression { get; set; }
        public int? Level { get; set; }
        public bool Parent { get; set; }
        public bool Child { get; set; }
        public bool Show { get; set; }
        public string Option { get; set; }

        private class DataSpecTreeFieldEntityExpressionInfo : ExpressionInfoBase<DataSpecTreeFieldEntity>
        {
            public DataSpecTreeFieldEntityExpressionInfo(DataSpecTreeFieldEntity entity) : base(entity)
            { 
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Any part other than Column is dropped, so a Filter or Master value never reaches
                // this entity.
                if (part == ExpressionPart.Column)
                    Entity.AstExpression = value;
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part == ExpressionPart.Column ? Entity.AstExpression : null;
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
            // The wrapper is created on the first call and reused after that, so every caller
            // shares one wrapper bound to this field.
            return _expressionInfo ?? (_expressionInfo = new DataSpecTreeFieldEntityExpressionInfo(this));
        }
    }
}
