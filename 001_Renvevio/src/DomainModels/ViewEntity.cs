/*
 * Holds a stored query view and tells the expression machinery, through ViewEntityExpressionInfo,
 * where its text and compiled expressions live. ExpressionInfo() builds that helper once and
 * reuses it. The helper answers the Filter part from the view's own Filter and AstFilter. For
 * Columns and Relations it hands back each child's own expression info, and uses the base class's
 * answer while a collection is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A query view over data sheets: its sources, joins, output columns and filter. Only the
    /// filter keeps a compiled form; the query itself is rebuilt from the parts.
    /// </summary>
    public class ViewEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        /// <summary>
        /// AstFilter holds the compiled form of Filter, and the expression info writes it through
        /// SetAstExpression for the Filter part.
        /// </summary>
        public byte[] AstFilter { get; set; }
        public bool Distinct { get; set; }
        public bool Reserve { get; set; }
        public string ReferenceFields { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        [NotMapped]
        public object FromExpression { get; set; }
        [NotMapped]
        public string Creator { get; set; }
        /// <summary>
        /// Columns, Sources and Relations are not mapped to the view's row and stay null until
        /// filled. The expression info reads Columns and Relations from them.
        /// </summary>
        [NotMapped]
        public IList<ViewFieldEntity> Columns { get; set; }
        [NotMapped]
        public IList<ViewSourceEntity> Sources { get; set; }
        [NotMapped]
        public IList<ViewSourceRelationEntity> Relations { get; set; }
        [NotMapped]
        public int TemplateId { get; set; }
        [NotMapped]
        public IList<DataSheetEntity> DataSheets { get; set; }
        [NotMapped]
        public DataTable DataTable { get; set; }

        /// <summary>
        /// Filter is the only stored part of the view itself; columns and relations answer for
        /// their own parts.
        /// </summary>
        private class ViewEntityExpressionInfo : ExpressionInfoBase<ViewEntity>
        {
            public ViewEntityExpressionInfo(ViewEntity entity) : base(entity)
            {
            }

            public override IReadOnlyList<IExpressionInfo> Columns()
            {
                // A null list and an empty list differ here. Null defers to the base class's
                // answer, while an empty list gives an empty result.
                if (Entity.Columns == null)
                    return base.Columns();
                // Each call builds a new list, but its items are the columns' own reused helpers.
                // For example, three columns give a three-item list.
                return Entity.Columns.Select(e => e.ExpressionInfo()).ToList();
            }

            public override IReadOnlyList<IExpressionInfo> Relations()
            {
                if (Entity.Relations == null)
                    return base.Relations();
                return Entity.Relations.Select(e => e.ExpressionInfo()).ToList();
            }

            /// <summary>
            /// Any part other than Filter is ignored, so storing a Column part here leaves the view
            /// unchanged.
            /// </summary>
            public override void SetAstExpression(ExpressionPart part, byte[] value)
            {
                if (part == ExpressionPart.Filter)
                {
                    Entity.AstFilter = value;
                }
            }

            public override bool TryGetAstExpression(ExpressionPart part, out byte[] value)
            {
                // For any part other than Filter, value is null and the result is false.
                value = part == ExpressionPart.Filter ? Entity.AstFilter : null;
                // An empty array counts as absent: for an AstFilter of length 0 the method returns
                // false, though value is that empty array.
                return value != null && value.Length != 0;
            }

            public override bool TryGetStringExpression(ExpressionPart part, out string s)
            {
                s = part == ExpressionPart.Filter ? Entity.Filter : null;
                // An empty Filter string returns false, the same as null or a part other than
                // Filter.
                return !string.IsNullOrEmpty(s);
            }
        }

        private IExpressionInfo _expressionInfo;
        /// <summary>
        /// Built on the first call and returned on every later one, so all callers share one helper
        /// bound to this entity.
        /// </summary>
        public override IExpressionInfo ExpressionInfo()
        {
            return _expressionInfo ?? (_expressionInfo = new ViewEntityExpressionInfo(this));
        }
    }
}
