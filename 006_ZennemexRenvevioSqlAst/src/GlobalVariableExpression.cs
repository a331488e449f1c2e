/*
 * Value node for a global variable that holds only its name as a string. It has no child
 * fragments, so AcceptChildren only forwards to the base, and IdentifierOrValueExpression.Value
 * returns this name when it wraps one.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("GlobalVariable")]
    public class GlobalVariableExpression : ValueExpression
    {
        private string _name;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [XmlElement("name")]
        public string Name
        {
            get => _name;
            set => _name = value;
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
            base.AcceptChildren(visitor);
        }
    }
}
