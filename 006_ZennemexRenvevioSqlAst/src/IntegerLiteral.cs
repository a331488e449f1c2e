/*
 * Literal subtype whose LiteralType is fixed to Integer; the digits stay as text in the inherited
 * Value, and Accept does nothing when the visitor is null.
 */
using System.Xml.Serialization;


namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("IntegerLiteral")]
    public class IntegerLiteral : Literal
    {
        public override LiteralType LiteralType => LiteralType.Integer;

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
