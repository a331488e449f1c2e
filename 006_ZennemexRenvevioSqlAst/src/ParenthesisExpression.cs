/*
 * Primary expression wrapping one scalar expression, serialized as expr under the XML type name
 * ParenthsisExpression.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ParenthsisExpression")]
    public class ParenthesisExpression : PrimaryExpression
    {
        private ScalarExpression _expression;

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            get
            {
                return _expression;
            }
            set
            {
                _expression = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The base call visits the inherited Collation first, so a collation is seen before
            // the wrapped expression; a null expression is skipped.
            base.AcceptChildren(visitor);
            Expression?.Accept(visitor);
        }
    }
}
