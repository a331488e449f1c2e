/*
 * AST node for a CONVERT call: target data type, the value to convert, an optional style
 * expression, and a token id kept for serialization. AcceptChildren visits the base children
 * first, then the data type, the value and the style in that order, skipping any that are null.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("ConvertCall")]
    public class ConvertCall : PrimaryExpression
    {
        private int _tokenId;

        private DataTypeReference _dataType;

        private ScalarExpression _parameter;

        /// <summary>
        /// May be null; it is serialized under the element name s when present.
        /// </summary>
        private ScalarExpression _style;

        /// <summary>
        /// Gets or sets the token id for ConvertCall.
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

        [XmlElement("p")]
        public ScalarExpression Parameter
        {
            get => _parameter;
            set => _parameter = value;
        }

        [XmlElement("s")]
        public ScalarExpression Style
        {
            get => _style;
            set => _style = value;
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
            // Unlike the boolean nodes, base children come first here, so visitors see them before
            // the operands.
            base.AcceptChildren(visitor);
            DataType?.Accept(visitor);
            Parameter?.Accept(visitor);
            Style?.Accept(visitor);
        }
    }
}
