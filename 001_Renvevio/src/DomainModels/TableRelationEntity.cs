/*
 * Describes a join between a left and a right table, holding the condition as text, raw text,
 * serialized AST bytes and an untyped object. It exposes the condition to expression processing
 * through a lazily created nested IExpressionInfo that reads and writes only the Relation part.
 */
namespace Renvevio.DomainModels
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class TableRelationEntity : NotificationEntityBase
    {
        private IExpressionInfo _expressionInfo;

        public virtual int Id { get; set; }

        public virtual int Owner { get; set; }

        public virtual int LeftTableId { get; set; }

        public virtual string LeftTableName { get; set; }

        public virtual string LeftNativeName { get; set; }

        public virtual string Operator { get; set; }

        public virtual int RightTableId { get; set; }

        public virtual string RightTableName { get; set; }

        public virtual string RightNativeName { get; set; }

        public virtual string Condition { get; set; }

        public virtual string RawCondition { get; set; }

        public virtual byte[] AstCondition { get; set; }

        public virtual object ConditionObject { get; set; }

        public override IExpressionInfo ExpressionInfo()
        {
            // Created on the first call and cached, so later calls return the same wrapper bound
            // to this entity.
            return _expressionInfo ?? (_expressionInfo = new TableRelationEntityExpressionInfo(this));
        }

        private class TableRelationEntityExpressionInfo : ExpressionInfoBase<TableRelationEntity>
        {
            public TableRelationEntityExpressionInfo(TableRelationEntity entity)
                : base(entity)
            {
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Any other part is ignored, leaving AstCondition unchanged.
                if (part == ExpressionPart.Relation)
                {
                    Entity.AstCondition = value;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part == ExpressionPart.Relation ? Entity.AstCondition : null;
                // An empty array counts as missing: when AstCondition is new byte[0], this returns
                // false even though value is non-null.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                // Other parts yield null here, not the base class's empty string, so callers
                // should test the return value rather than s.
                s = part == ExpressionPart.Relation ? Entity.Condition : null;
                return string.IsNullOrEmpty(s) == false;
            }
        }
    }
}
