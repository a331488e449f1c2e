/*
 * DELETE specification that adds nothing to its base: Accept dispatches to the visitor's
 * ExplicitVisit overload, and AcceptChildren only forwards to the base class.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("DeleteSpecification")]
    public class DeleteSpecification : UpdateDeleteSpecificationBase
    {
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
