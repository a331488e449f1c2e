/*
 * Describes one target of a business link: the destination it opens, an optional drill-down, an
 * input parameter, a filter, and the nodes that map fields into the destination. ExpressionInfo()
 * returns one cached adapter that maps Master to AstQuery and Filter to Filter and AstFilter. The
 * adapter also exposes each node's adapter as a column.
 */
namespace Renvevio.DomainModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>
    /// 业务关联目标
    /// </summary>
    public class StrategyLinkTargetEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        /// <summary>
        /// Compiled filter under ExpressionPart.Filter; AstQuery below holds the Master part, which
        /// has no string form.
        /// </summary>
        public byte[] AstFilter { get; set; }
        public byte[] AstQuery { get; set; }
        public int DestId { get; set; }

        [NotMapped]
        public int TargetType { get; set; }

        public bool Drill { get; set; }
        public string InputParam { get; set; }
        public IList<StrategyLinkTargetNodeEntity> Nodes { get; set; }

        /// <summary>
        /// Adapter cache, filled on the first ExpressionInfo call.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new StrategyLinkTargetEntityExpressionInfo(this);
        }

        private class StrategyLinkTargetEntityExpressionInfo : ExpressionInfoBase<StrategyLinkTargetEntity>
        {
            public StrategyLinkTargetEntityExpressionInfo(StrategyLinkTargetEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// The nodes serve as columns: a null Nodes defers to the base class; otherwise a new
            /// list of each node's cached adapter is built on every call.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                if (Entity.Nodes == null)
                {
                    return base.Columns();
                }

                var nodes = Entity.Nodes.Select(e => e.ExpressionInfo()).ToList();
                return nodes;
            }

            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                // Column and any other parts are ignored here; column expressions are set through
                // the nodes' own adapters.
                switch (part)
                {
                    case ExpressionPart.Master:
                        Entity.AstQuery = value;
                        break;
                    case ExpressionPart.Filter:
                        Entity.AstFilter = value;
                        break;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null
                };

                // Non-empty arrays only; an empty array is returned in value yet reports false.
                return value is {Length: > 0};
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part switch
                {
                    ExpressionPart.Filter => Entity.Filter,
                    _ => null
                };

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
