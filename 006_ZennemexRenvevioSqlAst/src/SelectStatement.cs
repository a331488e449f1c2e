/*
 * Statement with CTEs and XML namespaces that holds one query expression, serialized as query.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("SelectStatement")]
    public class SelectStatement : StatementWithCtesAndXmlNamespaces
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
            // The query is visited first and skipped when null; the inherited children follow it.
            QueryExpression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
