using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// Note that this wraps an MultiPartIdentifier as used elsewhere in the AST.
    /// MultiPartIdentifier is used for compatibility with the AST as defined
    /// by Transact-SQL and the SqlMetal parser.
    /// </summary>
    [XmlType("ColumnReference")]
    public class ColumnReferenceExpression : PrimaryExpression
    {
        /// <summary>
        /// TableId and ColumnId are plain integers saved as "tid" and "fid". Both stay 0 when never
        /// set.
        /// </summary>
        private int _tableId;

        private int _columnId;

        /// <summary>
        /// ColumnType is XmlIgnore, so it is not saved. After loading it holds the enum default
        /// until something sets it again.
        /// </summary>
        private ColumnType _columnType;

        private MultiPartIdentifier _multiPartIdentifier;

        /// <summary>
        /// Saved under the element name "p". The short names on this class are the persisted format
        /// and must stay stable.
        /// </summary>
        [XmlElement("p")]
        public bool This { get; set; }

        /// <summary>
        /// Gets or sets the table id.
        /// </summary>
        /// <value>
        /// The table id.
        /// </value>
        [XmlElement("tid")]
        public int TableId
        {
            get => _tableId;
            set => _tableId = value;
        }

        /// <summary>
        /// Gets or sets the column id.
        /// </summary>
        /// <value>
        /// The column id.
        /// </value>
        [XmlElement("fid")]
        public int ColumnId
        {
            get => _columnId;
            set => _columnId = value;
        }

        /// <summary>
        /// Gets or sets the type of the column.
        /// </summary>
        /// <value>
        /// The type of the column. Wildcard means *.
        /// </value>
        [XmlIgnore]
        public ColumnType ColumnType
        {
            get => _columnType;
            set => _columnType = value;
        }

        /// <summary>
        /// Gets or sets the MultiPartIdentifier.
        /// </summary>
        /// <value>
        /// The MultiPartIdentifier.
        /// </value>
        [XmlElement("name")]
        public MultiPartIdentifier MultiPartIdentifier
        {
            get => _multiPartIdentifier;
            set => _multiPartIdentifier = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        /// <summary>
        /// Only the identifier is visited. The ids, flag and column type are data, not child
        /// fragments.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            MultiPartIdentifier?.Accept(visitor);
        }
    }
}
