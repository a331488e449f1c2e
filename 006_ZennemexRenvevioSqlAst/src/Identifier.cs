using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// One part of a name (table, column, function, alias or type), kept without its quotes;
    /// QuoteType says how it was, or is to be, quoted.
    /// </summary>
    [XmlType("Identifier")]
    public class Identifier : SqlFragment
    {
        private string _value;

        private QuoteType _quoteType;

        /// <summary>
        /// The name without quotes or brackets: for [Order]]s] this is Order]s.
        /// </summary>
        [XmlElement("v")]
        public string Value
        {
            get => _value;
            set => _value = value;
        }

        [XmlElement("q")]
        public QuoteType QuoteType
        {
            get => _quoteType;
            set => _quoteType = value;
        }

        /// <summary>
        /// Sets Value and QuoteType from a name as written in SQL: [a], "a", `a` or a.
        /// </summary>
        public void SetIdentifier(string text)
        {
            _value = DecodeIdentifier(text, out _quoteType);
        }

        /// <summary>
        /// Takes the text as the name itself, with no quotes to strip.
        /// </summary>
        public void SetUnquotedIdentifier(string text)
        {
            _value = text;
            _quoteType = QuoteType.NotQuoted;
        }

        /// <summary>
        /// Strips the brackets, double quotes or back quotes around a name and undoubles the
        /// closing one inside it: "[a]]b]" gives "a]b" (NotQuoted, see below). Any other text, null
        /// included, is returned as it is, with NotQuoted.
        /// </summary>
        public static string DecodeIdentifier(string identifier, out QuoteType quoteType)
        {
            quoteType = QuoteType.NotQuoted;
            if (identifier == null || identifier.Length < 2)
            {
                return identifier;
            }

            char first = identifier[0], last = identifier[identifier.Length - 1];
            string close;
            if (first == '[' && last == ']')
            {
                // In formula text [..] only delimits a name that the resolvers look up, so it
                // stays NotQuoted; the core marks its own generated names SquareBracket.
                close = "]";
            }
            else if (first == '"' && last == '"')
            {
                quoteType = QuoteType.DoubleQuote;
                close = "\"";
            }
            else if (first == '`' && last == '`')
            {
                quoteType = QuoteType.BackQuote;
                close = "`";
            }
            else
            {
                return identifier;
            }

            return identifier.Substring(1, identifier.Length - 2).Replace(close + close, close);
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
