/*
 * Holds one list column's stored syntax tree plus display and query flags, with an adapter that
 * exposes only the Column part. The tree is written to and read from AstExpression. The text form
 * comes from the inherited Expression property, not from RawExpression. Any other part is ignored
 * on write and returns false on read. The adapter is built once per column and reused.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecListFieldEntity : TableColumnEntity
    {
        public string RawExpression { get; set; }
        public byte[]? AstExpression { get; set; }
        public bool Default { get; set; }
        public bool Hide { get; set; }
        public bool Queryable { get; set; }
        public bool Mobile { get; set; }
        public bool Classify { get; set; }

        private IExpressionInfo? _expressionInfo;
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new DataSpecListFieldEntityExpressionInfo(this);
        }

        private class DataSpecListFieldEntityExpressionInfo : ExpressionInfoBase<DataSpecListFieldEntity>
        {
            public DataSpecListFieldEntityExpressionInfo(DataSpecListFieldEntity entity) : base(entity)
            {
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Writes for any part other than Column are dropped without error.
                if (part == ExpressionPart.Column)
                {
                    Entity.AstExpression = value;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[]? value)
            {
                value = part switch
                {
                    ExpressionPart.Column => Entity.AstExpression,
                    _ => null,
                };

                // A null or zero-length tree both count as absent.
                return value != null && value.Length > 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string? s)
            {
                s = part switch
                {
                    ExpressionPart.Column => Entity.Expression,
                    _ => null,
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
