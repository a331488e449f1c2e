/*
 * Literal node that names a system variable by an enum Id rather than by text; it has no children,
 * so AcceptChildren only defers to the base.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Holds the system variables, CURRENT_USER, etc.
    /// </summary>
    [XmlType("SystemVariable")]
    public class SystemVariable : Literal
    {
        private SystemVariableType _id;
        
        /// <summary>
        /// Reports Identifier rather than a dedicated kind, and is excluded from XML because it is
        /// computed.
        /// </summary>
        [XmlIgnore]
        public override LiteralType LiteralType => LiteralType.Identifier;
        
        /// <summary>
        /// The system variable.
        /// </summary>
        [XmlElement("id")]
        public SystemVariableType Id 
        {
            get { return _id; }
            set { _id = value; }
        }

        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if(visitor != null)
                visitor.ExplicitVisit(this);
        }
        
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
