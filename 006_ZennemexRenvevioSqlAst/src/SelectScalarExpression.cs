/*
 * Select element pairing a scalar expression with an optional column name, serialized as expr and
 * name.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("SelectScalarExpression")]
    public class SelectScalarExpression : SelectElement
    {
        private ScalarExpression _expression;

        /// <summary>
        /// The name is an IdentifierOrValueExpression, so it can hold either of those forms; null
        /// means no name is given.
        /// </summary>
        private IdentifierOrValueExpression _columnName;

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

        [XmlElement("name")]
        public IdentifierOrValueExpression ColumnName
        {
            get
            {
                return _columnName;
            }
            set
            {
                _columnName = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The expression is visited before the name, each skipped when null, then the base
            // children.
            Expression?.Accept(visitor);
            ColumnName?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
