/*
 * Abstract base for query nodes: it holds an optional order-by clause and an optional offset
 * clause. XmlInclude registers QuerySpecification, QueryParenthesisExpression and
 * BinaryQueryExpression so the serializer accepts them wherever this type is declared.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("QueryExpression")]
    [XmlInclude(typeof(QuerySpecification))]
    [XmlInclude(typeof(QueryParenthesisExpression))]
    [XmlInclude(typeof(BinaryQueryExpression))]
    public abstract class QueryExpression : SqlFragment
    {
        private OrderByClause _orderByClause;

        private OffsetClause _offsetClause;

        [XmlElement("order")]
        public OrderByClause OrderByClause
        {
            get
            {
                return _orderByClause;
            }
            set
            {
                _orderByClause = value;
            }
        }

        [XmlElement("offset")]
        public OffsetClause OffsetClause
        {
            get
            {
                return _offsetClause;
            }
            set
            {
                _offsetClause = value;
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Order-by is visited before offset, each skipped when null, then the base children.
            OrderByClause?.Accept(visitor);
            OffsetClause?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
