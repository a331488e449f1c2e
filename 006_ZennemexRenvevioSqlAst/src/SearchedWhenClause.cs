/*
 * When clause whose condition is a boolean expression, serialized as element when.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("SearchedWhenClause")]
    public class SearchedWhenClause : WhenClause
    {
        private BooleanExpression _whenExpression;

        [XmlElement("when")]
        public BooleanExpression WhenExpression
        {
            get
            {
                return _whenExpression;
            }
            set
            {
                _whenExpression = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The condition is visited first and skipped when null; the inherited WhenClause
            // children follow.
            WhenExpression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
