/*
 * Value node that holds a variable by its Name string, serialized as element name. It has no child
 * nodes, so AcceptChildren only calls the base.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("VariableReference")]
    public class VariableReference : ValueExpression
    {
        private string _name;

        [XmlElement("name")]
        public string Name 
        {
            get { return _name; }
            set { _name = value; }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
