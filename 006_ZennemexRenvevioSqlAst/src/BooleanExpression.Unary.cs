/*
 * Models three boolean syntax nodes that each wrap one inner expression: a scalar one for the null
 * test, and a boolean one for the negation and bracket nodes. Each node serializes to XML with its
 * inner expression under the element expr. All three follow one visitor pattern: Accept passes the
 * node itself to the visitor's ExplicitVisit, and AcceptChildren sends the visitor into the
 * wrapped expression before the base class's children.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("BooleanIsNullExpression")]
    public class BooleanIsNullExpression : BooleanExpression
    {
        private int _tokenId;

        private ScalarExpression _expression;

        /// <summary>
        /// IsNot is derived from this value and is true only for ids 99, 5008 and 5010, so the
        /// default of 0 reads as not negated.
        /// </summary>
        [XmlElement("id")]
        public int TokenId
        {
            get => _tokenId;
            set => _tokenId = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is not.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is not; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool IsNot => _tokenId == 99 || _tokenId == 5008 || _tokenId == 5010;

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            set => _expression = value;
            get => _expression;
        }

        /// <summary>
        /// A null visitor makes this a no-op instead of throwing.
        /// </summary>
        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // A missing expression is skipped, so a partly built node can still be walked; the
            // inner expression is visited before the base children.
            Expression?.Accept(visitor);

            base.AcceptChildren(visitor);
        }
    }

    [XmlType("BooleanNotExpression")]
    public class BooleanNotExpression : BooleanExpression
    {
        private int _tokenId;

        private BooleanExpression _expression;

        [XmlElement("id")]
        public int TokenId
        {
            get => _tokenId;
            set => _tokenId = value;
        }

        [XmlElement("expr")]
        public BooleanExpression Expression
        {
            set => _expression = value;
            get => _expression;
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
            // The same order as the null test node: inner expression first, then base children,
            // with null skipped.
            Expression?.Accept(visitor);

            base.AcceptChildren(visitor);
        }
    }

    /// <summary>
    /// The XML type name differs from the class name, so serialized documents use
    /// BooleanBracketExpression.
    /// </summary>
    [XmlType("BooleanBracketExpression")]
    public class BooleanParenthesisExpression : BooleanExpression
    {
        private BooleanExpression _expression;

        [XmlElement("expr")]
        public BooleanExpression Expression
        {
            set => _expression = value;
            get => _expression;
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
            Expression?.Accept(visitor);

            base.AcceptChildren(visitor);
        }
    }
}
