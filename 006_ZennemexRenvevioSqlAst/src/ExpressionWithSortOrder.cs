/*
 * Pairs a scalar expression with a SortOrder value, which is serialized under the order element.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ExpressionWithSortOrder")]
    public class ExpressionWithSortOrder : SqlFragment
    {
        private SortOrder _sortOrder;

        private ScalarExpression _expression;

        [XmlElement("order")]
        public SortOrder SortOrder
        {
            get => _sortOrder;
            set => _sortOrder = value;
        }

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            get => _expression;
            set => _expression = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Only the expression is walked, before the base children; a null expression is
            // skipped and SortOrder is not visited.
            Expression?.Accept(visitor);

            base.AcceptChildren(visitor);
        }
    }
}
