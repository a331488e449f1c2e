/*
 * String literal node that reports LiteralType.String and carries two flags; it has no child nodes
 * to visit.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("StringLiteral")]
    public class StringLiteral : Literal
    {
        private bool _isNational;
        private bool _isLargeObject;

        public override LiteralType LiteralType => LiteralType.String;

        /// <summary>
        /// Written as element N, and the only one of the two flags that survives an XML round trip.
        /// </summary>
        [XmlElement("N")]
        public bool IsNational
        {
            get { return _isNational; }
            set { _isNational = value; }
        }

        
        /// <summary>
        /// Marked XmlIgnore, so this flag is not written to XML and reads back as false after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public bool IsLargeObject 
        {
            get { return _isLargeObject; }
            set { _isLargeObject = value; }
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
