/*
 * Query expression that wraps another query expression, serialized as query, while keeping its own
 * inherited order-by and offset clauses.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("QueryParenthesisExpression")]
    public class QueryParenthesisExpression : QueryExpression
    {
        private QueryExpression _queryExpression;

        [XmlElement("query")]
        public QueryExpression QueryExpression
        {
            get
            {
                return _queryExpression;
            }
            set
            {
                _queryExpression = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The base call comes first, so this level's order-by and offset clauses reach the
            // visitor before the wrapped query does.
            base.AcceptChildren(visitor);
            QueryExpression?.Accept(visitor);
        }
    }
}
