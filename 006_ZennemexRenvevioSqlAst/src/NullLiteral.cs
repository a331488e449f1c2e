/*
 * Literal subtype whose LiteralType is always Null; it adds no fields, so any text sits in the
 * inherited Value, and its two visit methods follow the other literal classes.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("NullLiteral")]
    public class NullLiteral : Literal
    {
        public override LiteralType LiteralType => LiteralType.Null;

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
