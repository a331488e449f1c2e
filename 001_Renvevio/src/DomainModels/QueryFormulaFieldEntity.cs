/*
 * Holds one column of a query formula and exposes its expression through a private adapter. That
 * adapter handles only ExpressionPart.Column: the AST is stored in and read from AstExpression,
 * and the string form comes from Expression. QueryFormulaEntity gathers these adapters from its
 * Columns list.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class QueryFormulaFieldEntity : NotificationEntityBase
    {
        private class QueryFormulaFieldEntityExpressionInfo : ExpressionInfoBase<QueryFormulaFieldEntity>
        {
            public QueryFormulaFieldEntityExpressionInfo(QueryFormulaFieldEntity entity) : base(entity) { }

            /// <summary>
            /// Any part other than Column is ignored, so writing a Master or Filter AST here has no
            /// effect.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                switch (part)
                {
                    case ExpressionPart.Column:
                        Entity.AstExpression = value;
                        break;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Column => Entity.AstExpression,
                    _ => null
                };

                // Returns false for a null or zero-length array, and for every part except Column.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part switch
                {
                    ExpressionPart.Column => Entity.Expression,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;

        public int Id { get; set; }

        public int Owner { get; set; }

        public string Expression { get; set; }

        public string RawExpression { get; set; }

        public byte[] AstExpression { get; set; }

        public int Operator { get; set; }

        public int FieldId { get; set; }

        public string FieldName { get; set; }

        /// <summary>
        /// Excluded from database mapping, unlike FieldName beside it.
        /// </summary>
        [NotMapped]
        public string FieldNativeName { get; set; }

        public int Type { get; set; }

        public bool Lock { get; set; }

        public int OrderBy { get; set; }

        public int Seq { get; set; }

        /// <summary>
        /// Created once per field instance and cached in _expressionInfo.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new QueryFormulaFieldEntityExpressionInfo(this);
        }
    }
}
