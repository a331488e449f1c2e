/*
 * Holds select elements, a target table reference and a list of target column references, with no
 * XML attributes of its own. AcceptChildren visits the select elements, then the table, then the
 * target columns, then the base children.
 */
using System.Collections.Generic;

namespace Zennemex.Renvevio.Sql.Ast
{
    public class OutputIntoClause : SqlFragment
    {
        private List<SelectElement> _selectColumns = new List<SelectElement>();

        private TableReference _intoTable;

        private List<ColumnReferenceExpression> _intoTableColumns = new List<ColumnReferenceExpression>();

        /// <summary>
        /// Both lists are created with the object and have no setter, so callers add to them in
        /// place and neither is ever null.
        /// </summary>
        public IList<SelectElement> SelectColumns => _selectColumns;

        public TableReference IntoTable
        {
            get
            {
                return _intoTable;
            }
            set
            {
                _intoTable = value;
            }
        }

        public IList<ColumnReferenceExpression> IntoTableColumns => _intoTableColumns;

        public override void Accept(SqlFragmentVisitor visitor)
        {
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // One counter serves both loops and is reset to 0 at the start of each.
            int number;
            // Count is re-read on every pass, so elements appended during the walk are visited
            // too.
            for (number = 0; number < SelectColumns.Count; number++)
            {
                SelectColumns[number].Accept(visitor);
            }
            // A missing target table is skipped, and the target columns are still visited.
            if (IntoTable != null)
            {
                IntoTable.Accept(visitor);
            }
            for (number = 0; number < IntoTableColumns.Count; number++)
            {
                IntoTableColumns[number].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
}
