/*
 * Call target wrapping one MultiPartIdentifier, serialized as element target under the XML type
 * name MultiPartCallTarget. Accept dispatches to the visitor's ExplicitVisit overload, and
 * AcceptChildren visits the identifier, if set, before the base children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("MultiPartCallTarget")]
    public class MultiPartIdentifierCallTarget : CallTarget
    {
        private MultiPartIdentifier _multiPartIdentifier;

        [XmlElement("target")]
        public MultiPartIdentifier MultiPartIdentifier
        {
            get
            {
                return _multiPartIdentifier;
            }
            set
            {
                _multiPartIdentifier = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            MultiPartIdentifier?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
