/*
 * Literal subtype whose LiteralType is fixed to Real; the number stays as text in the inherited
 * Value, and Accept does nothing when the visitor is null.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("RealLiteral")]
    public class RealLiteral : Literal
    {
        public override LiteralType LiteralType => LiteralType.Real;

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
