/*
 * Identifier quoting styles, serialized as "0" to "3"; NotQuoted is the default value.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum QuoteType
    {
        [XmlEnum(Name = "0")]
        NotQuoted,
        [XmlEnum(Name = "1")]
        SquareBracket,
        [XmlEnum(Name = "2")]
        DoubleQuote,
        [XmlEnum(Name = "3")]
        BackQuote
    }
}
