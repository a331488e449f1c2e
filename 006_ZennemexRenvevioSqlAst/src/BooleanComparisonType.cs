using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// The operator of a BooleanComparisonExpression. Equals is zero, so an unset comparison
    /// reads as "=".
    /// </summary>
    public enum BooleanComparisonType
    {
        [XmlEnum(Name = "0")]
        Equals = 0,
        [XmlEnum(Name = "1")]
        GreaterThan = 1,
        [XmlEnum(Name = "2")]
        LessThan = 2,
        [XmlEnum(Name = "3")]
        GreaterThanOrEqualTo = 3,
        [XmlEnum(Name = "4")]
        LessThanOrEqualTo = 4,
        /// <summary>&lt;&gt;</summary>
        [XmlEnum(Name = "5")]
        NotEqualToBrackets = 5,
        /// <summary>!=</summary>
        [XmlEnum(Name = "6")]
        NotEqualToExclamation = 6,
        /// <summary>!&lt;</summary>
        [XmlEnum(Name = "7")]
        NotLessThan = 7,
        /// <summary>!&gt;</summary>
        [XmlEnum(Name = "8")]
        NotGreaterThan = 8,
        /// <summary>
        /// Another name for Equals (Renvevio's DataFieldRepository writes "1 = 0" with it); it
        /// is the same value, so it is saved and read back as Equals.
        /// </summary>
        [XmlEnum(Name = "0")]
        EqualsTo = Equals,
    }
}
