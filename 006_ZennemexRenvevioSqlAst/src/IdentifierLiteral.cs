using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// A name written where a value is expected, such as the date part in DATEADD(day, 1, x) or
    /// an ORDER BY "1"; Value holds the name without quotes.
    /// </summary>
    [XmlType("IdentifierLiteral")]
    public class IdentifierLiteral : Literal
    {
        private QuoteType _quoteType;

        [XmlIgnore]
        public override LiteralType LiteralType => LiteralType.Identifier;

        [XmlElement("q")]
        public QuoteType QuoteType
        {
            get => _quoteType;
            set => _quoteType = value;
        }

        /// <summary>
        /// Takes the text as the name itself, with no quotes to strip.
        /// </summary>
        public void SetUnquotedIdentifier(string text)
        {
            Value = text;
            _quoteType = QuoteType.NotQuoted;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
