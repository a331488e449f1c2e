/*
 * Holds either an identifier or a value expression and gives one string view of it through Value,
 * which is not serialized. The walk visits the identifier, then the value expression, then the
 * base children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("IdentifierOrValue")]
    public class IdentifierOrValueExpression : SqlFragment
    {
        private Identifier _identifier;

        private ValueExpression _valueExpression;

        [XmlIgnore]
        public string Value
        {
            // A non-null Identifier wins; otherwise a literal gives its value and a variable
            // reference or global variable gives its name. Any other value type, or both parts
            // null, yields null. For example, with no Identifier and a VariableReference, the
            // result is that reference's Name.
            get
            {
                if (Identifier != null)
                {
                    return Identifier.Value;
                }

                if (ValueExpression == null)
                {
                    return null;
                }

                if (ValueExpression is Literal literal)
                {
                    return literal.Value;
                }

                if (ValueExpression is VariableReference variableReference)
                {
                    return variableReference.Name;
                }

                return (ValueExpression as GlobalVariableExpression)?.Name;

            }
        }

        [XmlElement("id")]
        public Identifier Identifier
        {
            get => _identifier;
            set => _identifier = value;
        }

        [XmlElement("value")]
        public ValueExpression ValueExpression
        {
            get => _valueExpression;
            set => _valueExpression = value;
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
            Identifier?.Accept(visitor);
            ValueExpression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
