/*
 * Table reference with alias and columns whose rows come from a nested query expression,
 * serialized as element query.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("QueryDerivedTable")]
    public class QueryDerivedTable : TableReferenceWithAliasAndColumns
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
            // Inherited alias and column children are visited before the nested query, which is
            // skipped when null.
            base.AcceptChildren(visitor);
            QueryExpression?.Accept(visitor);
        }
    }
}
