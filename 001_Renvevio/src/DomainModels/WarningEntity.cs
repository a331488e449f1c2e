/*
 * Defines a warning with a filter in text, raw and byte-array AST forms, a from expression, a cron
 * string, a message, receivers and creator details. NotMapped lists of columns, sources and
 * relations are filled by other code. Unlike the template entities, its properties are plain
 * auto-properties. The nested adapter exposes two AST slots, Master in AstQuery and Filter in
 * AstFilter, but only the filter as text. It passes on each column's and relation's own
 * ExpressionInfo, so the expression code can walk the whole warning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class WarningEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool Distinct { get; set; }

        public int Seq { get; set; }

        public bool State { get; set; }

        public string Receiver { get; set; }

        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public byte[] AstFilter { get; set; }

        public string FromExpression { get; set; }

        public string CronExpression { get; set; }

        public string Message { get; set; }

        public string SqlSpec { get; set; }

        public int Creator { get; set; }

        [NotMapped]
        public string CreateUser { get; set; }

        public DateTime? CreateDate { get; set; }

        public string ReferenceFields { get; set; }

        [NotMapped]
        public IList<WarningFieldEntity> Columns { get; set; }

        [NotMapped]
        public IList<WarningSourceEntity> Sources { get; set; }

        [NotMapped]
        public IList<WarningSourceRelationEntity> Relations { get; set; }

        public byte[] AstQuery { get; set; }

        #region ExpressionInfo

        private IExpressionInfo _expressionInfo;

        /// <summary>
        /// Built on the first call and cached in _expressionInfo, so every later call returns the
        /// same adapter.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ??= new WarningEntityExpressionInfo(this);
        }

        private class WarningEntityExpressionInfo : ExpressionInfoBase<WarningEntity>
        {
            public WarningEntityExpressionInfo(WarningEntity entity) : base(entity)
            {
            }
            /// <summary>
            /// A null Columns list falls back to the base result. An empty list instead yields a
            /// new empty list. Each entry supplies its own ExpressionInfo, which WarningFieldEntity
            /// caches per column.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                if (Entity.Columns == null)
                {
                    return base.Columns();
                }
                var list = Entity.Columns.Select(e => e.ExpressionInfo()).ToList();
                return list;
            }

            /// <summary>
            /// Same pattern as Columns: base result when Relations is null, otherwise one
            /// ExpressionInfo per relation, in list order.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                {
                    return base.Relations();
                }
                var list = Entity.Relations.Select(e => e.ExpressionInfo()).ToList();
                return list;
            }

            /// <summary>
            /// Master goes to AstQuery and Filter to AstFilter. Any other part is ignored.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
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

            /// <summary>
            /// A null or zero-length array under Master or Filter gives false, as does any other
            /// part.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value = part switch
                {
                    ExpressionPart.Master => Entity.AstQuery,
                    ExpressionPart.Filter => Entity.AstFilter,
                    _ => null
                };
                return value != null && value.Length > 0;
            }

            /// <summary>
            /// Master has no text form here, so asking for Master returns false even when AstQuery
            /// holds bytes.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                return !string.IsNullOrEmpty(s);
            }

        }
        #endregion
    }
}
