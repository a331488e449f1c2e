/*
 * Stores one formula row and exposes its expressions through a lazily created, cached
 * ExpressionInfo wrapper that reads and writes the entity's own fields. For byte forms the wrapper
 * maps ExpressionPart.Master to AstQuery and ExpressionPart.Filter to AstFilter. For text form
 * only Filter maps, to the Filter string. Columns and Relations hand back each child entity's own
 * ExpressionInfo when those lists are set, and defer to the base class when they are null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class WriteFormulaEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public int WriteType { get; set; }
        public int ApplyTime { get; set; }
        public int? TargetId { get; set; }
        public string TargetNativeName { get; set; }
        [NotMapped]
        public DataSheetEntity Target { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        /// <summary>
        /// AstFilter and AstQuery are the byte forms read and written by the wrapper, and a
        /// zero-length array counts as absent in TryGetAstExpression.
        /// </summary>
        public byte[] AstFilter { get; set; }
        public byte[] AstQuery { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public string ActivityIdList { get; set; }
        public string InputParam { get; set; }
        public string ReferenceFields { get; set; }
        public int CreateUser { get; set; }
        public DateTime CreateDate { get; set; }

        [NotMapped]
        public IList<WriteFormulaFieldEntity> Columns { get; set; }
        [NotMapped]
        public IList<WriteFormulaSourceEntity> Sources { get; set; }
        [NotMapped]
        public IList<WriteFormulaRelationEntity> Relations { get; set; }

        /// <summary>
        /// Created on the first ExpressionInfo call and reused afterwards, so every caller gets the
        /// same wrapper bound to this entity.
        /// </summary>
        private IExpressionInfo _expressionInfo;

        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new WriteFormulaEntityExpressionInfo(this));
        }

        private class WriteFormulaEntityExpressionInfo : ExpressionInfoBase<WriteFormulaEntity>
        {
            public WriteFormulaEntityExpressionInfo(WriteFormulaEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Builds a new list on each call, but each WriteFormulaFieldEntity returns its own
            /// cached wrapper, so two calls give distinct lists of the same wrappers. An empty
            /// Columns list yields an empty result rather than the base fallback.
            /// </summary>
            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                return Entity.Columns != null
                    ? Entity.Columns.Select(e => e.ExpressionInfo()).ToList()
                    : base.Columns();
            }

            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                return Entity.Relations != null
                    ? Entity.Relations.Select(e => e.ExpressionInfo()).ToList()
                    : base.Relations();
            }

            /// <summary>
            /// Parts other than Master and Filter fall through the switch, so a Column value passed
            /// here is dropped.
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
            /// Returns false for a null or zero-length array but still hands that array out: with
            /// AstFilter set to an empty array, Filter gives value of length 0 and false.
            /// </summary>
            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                value =
                    part switch
                    {
                        ExpressionPart.Master => Entity.AstQuery,
                        ExpressionPart.Filter => Entity.AstFilter,
                        _ => null,
                    }
                ;

                return value != null && value.Length > 0;
            }

            /// <summary>
            /// Only Filter has a text form here, so Master gives s = null and false, and RawFilter
            /// is never read. An empty Filter string also returns false.
            /// </summary>
            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s =
                    part switch
                    {
                        ExpressionPart.Filter => Entity.Filter,
                        _ => null,
                    }
                ;

                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
