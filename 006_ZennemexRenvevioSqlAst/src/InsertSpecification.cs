/*
 * Extends DataModificationSpecification with an insert option, an insert source and a list of
 * column references. Its AcceptChildren walks the base class's children first, then the source,
 * then each column in list order.
 */
using System.Collections.Generic;

namespace Zennemex.Renvevio.Sql.Ast
{
    public class InsertSpecification : DataModificationSpecification
    {
        private InsertOption _insertOption;

        private InsertSource _insertSource;

        /// <summary>
        /// Created with the object and exposed through Columns, which has no setter, so callers
        /// fill this same list in place and it is never null.
        /// </summary>
        private List<ColumnReferenceExpression> _columns = new List<ColumnReferenceExpression>();

        public InsertOption InsertOption
        {
            get
            {
                return _insertOption;
            }
            set
            {
                _insertOption = value;
            }
        }

        public InsertSource InsertSource
        {
            get
            {
                return _insertSource;
            }
            set
            {
                _insertSource = value;
            }
        }

        public IList<ColumnReferenceExpression> Columns => _columns;

        public override void Accept(SqlFragmentVisitor visitor)
        {
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            // A missing source is skipped, so a specification with only columns can still be
            // walked.
            if (InsertSource != null)
            {
                InsertSource.Accept(visitor);
            }
            // Count is read once before the loop, so columns added during the walk are not
            // visited; each element is dereferenced, so none may be null.
            for (int i = 0, count = Columns.Count; i < count; i++)
            {
                Columns[i].Accept(visitor);
            }
        }
    }
}
