/*
 * Ordered list of scalar values for one row, kept in a readonly list whose contents the setter
 * replaces. AcceptChildren visits each value in order, then the base children.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zennemex.Renvevio.Sql.Ast
{
    public class RowValue : SqlFragment
    {
        private readonly List<ScalarExpression> _columnValues = new List<ScalarExpression>();

        public List<ScalarExpression> ColumnValues
        {
            get
            {
                return _columnValues;
            }
            set
            {
                _columnValues.Clear();
                // Any() only guards AddRange, so null and empty input end the same way, with Count
                // at 0.
                if (value != null && value.Any())
                {
                    _columnValues.AddRange(value);
                }
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Count is read once, and each value must be non-null.
            for (int i = 0, count = ColumnValues.Count; i < count; i++)
            {
                ColumnValues[i].Accept(visitor);
            }
            base.AcceptChildren(visitor);
        }
    }
}
