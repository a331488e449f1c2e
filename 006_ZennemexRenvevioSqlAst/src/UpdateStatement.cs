/*
 * Statement node that wraps one UpdateSpecification. AcceptChildren runs the base first and then
 * the specification, so anything the base visits comes before the SET, FROM and WHERE parts. A
 * missing specification is skipped.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("UpdateStatement")]
    public class UpdateStatement : DataModificationStatement
    {
        private UpdateSpecification _updateSpecification;

        [XmlElement("spec")]
        public UpdateSpecification UpdateSpecification
        {
            get { return _updateSpecification;}
            set { _updateSpecification = value; }
        }

        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            UpdateSpecification?.Accept(visitor);
        }
    }
    
    
}
