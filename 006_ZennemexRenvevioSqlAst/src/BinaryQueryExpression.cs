using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Two queries joined by UNION, EXCEPT or INTERSECT; All marks UNION ALL.
    /// </summary>
    [XmlType("BinaryQueryExpression")]
    public class BinaryQueryExpression : QueryExpression
    {
        private BinaryQueryExpressionType _binaryQueryExpressionType;

        private bool _all;

        private QueryExpression _firstQueryExpression;

        private QueryExpression _secondQueryExpression;

        [XmlElement("op")]
        public BinaryQueryExpressionType BinaryQueryExpressionType
        {
            get => _binaryQueryExpressionType;
            set => _binaryQueryExpressionType = value;
        }

        [XmlElement("all")]
        public bool All
        {
            get => _all;
            set => _all = value;
        }

        [XmlElement("first")]
        public QueryExpression FirstQueryExpression
        {
            get => _firstQueryExpression;
            set => _firstQueryExpression = value;
        }

        [XmlElement("second")]
        public QueryExpression SecondQueryExpression
        {
            get => _secondQueryExpression;
            set => _secondQueryExpression = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        /// <summary>
        /// The first query is visited before the second, then ORDER BY and OFFSET from the base.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            FirstQueryExpression?.Accept(visitor);
            SecondQueryExpression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
