using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("CastCall")]
    public class CastCall : PrimaryExpression
    {
        private int _tokenId;

        private DataTypeReference _dataType;

        private ScalarExpression _parameter;

        /// <summary>
        /// Gets or sets the token id for CastCall.
        /// </summary>
        /// <value>
        /// The token id.
        /// </value>
        [XmlElement("id")]
        public int TokenId
        {
            get => _tokenId;
            set => _tokenId = value;
        }

        /// <summary>
        /// Gets the target data type.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        [XmlElement("type")]
        public DataTypeReference DataType
        {
            get => _dataType;
            set => _dataType = value;
        }

        /// <summary>
        /// The short element names are the stored XML format. If one is renamed, older documents
        /// leave that property at its default.
        /// </summary>
        [XmlElement("p")]
        public ScalarExpression Parameter
        {
            get => _parameter;
            set => _parameter = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        /// <summary>
        /// Visit order is base, then target type, then operand. Either may be null and is then
        /// skipped.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);

            if (DataType != null)
            {
                DataType.Accept(visitor);
            }

            if (Parameter != null)
            {
                Parameter.Accept(visitor);
            }
        }
    }
}
