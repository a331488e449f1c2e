/*
 * Table source that names a table through a multi-part identifier, with an integer TableId and a
 * This flag stored alongside it. Accept passes the node to the visitor, and AcceptChildren visits
 * only the name, since the base chain up to SqlFragment adds nothing.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("TableReferenceExpression")]
    public class TableReferenceExpression : TableReference
    {
        private int _tableId;
        private MultiPartIdentifier _multiPartIdentifier;

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="TableReferenceExpression" /> is this.
		/// </summary>
		/// <value><c>true</c> if this; otherwise, <c>false</c>.</value>
        [XmlElement("p")]
        public bool This 
        {
            get; set;
        }

        [XmlElement("tid")]
        public int TableId 
        {
            get { return _tableId; }
            set { _tableId = value; }
        }

        
        [XmlElement("tname")]
        public MultiPartIdentifier MultiPartIdentifier 
        {
            get { return _multiPartIdentifier; }
            set { _multiPartIdentifier = value; }
        }
        
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
                visitor.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // Skipped when no name is set; TableId and This are plain values and are never
            // visited.
            MultiPartIdentifier?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
