/*
 * Stores one field assignment of a formula and exposes Expression and AstExpression through a
 * cached wrapper that answers only for ExpressionPart.Column. WriteFormulaEntity's Columns
 * override collects these wrappers, one per field.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class WriteFormulaFieldEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Expression { get; set; }
        public string RawExpression { get; set; }
        public byte[] AstExpression { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldNativeName { get; set; }
        public bool Unique { get; set; }
        public bool Match { get; set; }
        public int? Seq { get; set; }
        /// <summary>
        /// Not stored, and the initializer sets it to 2 on every new object, including ones created
        /// when rows are loaded.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        /// <summary>
        /// Built on the first request and reused, so repeated Columns calls on the owning formula
        /// return the same wrapper for this field.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new WriteFormulaFieldEntityExpressionInfo(this));
        }

        private class WriteFormulaFieldEntityExpressionInfo : ExpressionInfoBase<WriteFormulaFieldEntity>
        {
            public WriteFormulaFieldEntityExpressionInfo(WriteFormulaFieldEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Any part other than Column is ignored, so Master or Filter bytes passed here are
            /// discarded.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Column)
                {
                    Entity.AstExpression = value;
                }
            }

            /// <summary>
            /// A zero-length AstExpression reports false, yet the empty array is still returned
            /// through value.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value =
                    part switch
                    {
                        ExpressionPart.Column => Entity.AstExpression,
                        _ => null,
                    }
                ;

                return value != null && value.Length > 0;
            }

            /// <summary>
            /// Column maps to Expression and RawExpression is not consulted, so a null or empty
            /// Expression gives false.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s =
                    part switch
                    {
                        ExpressionPart.Column => Entity.Expression,
                        _ => null,
                    }
                ;

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
