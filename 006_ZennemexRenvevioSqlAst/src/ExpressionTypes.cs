/*
 * Operator kinds for arithmetic, set-query, boolean and unary expressions, each member tagged with
 * an XmlEnum name equal to its zero-based position so XmlSerializer writes numbers, not names.
 * Each enum restarts at "0", so the same serialized text means a different operator depending on
 * which enum the field uses, for example "1" is Subtract, Except, Or, NotBetween or Negative.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum BinaryExpressionType
    {
        [XmlEnum(Name = "0")]
        Add,
        [XmlEnum(Name = "1")]
        Subtract,
        [XmlEnum(Name = "2")]
        Multiply,
        [XmlEnum(Name = "3")]
        Divide,
        [XmlEnum(Name = "4")]
        Modulo,
        [XmlEnum(Name = "5")]
        BitwiseAnd,
        [XmlEnum(Name = "6")]
        BitwiseOr,
        [XmlEnum(Name = "7")]
        BitwiseXor
    }

    public enum BinaryQueryExpressionType
    {
        [XmlEnum(Name = "0")]
        Union,
        [XmlEnum(Name = "1")]
        Except,
        [XmlEnum(Name = "2")]
        Intersect
    }

    public enum BooleanBinaryExpressionType
    {
        [XmlEnum(Name = "0")]
        And,
        [XmlEnum(Name = "1")]
        Or
    }

    /// <summary>
    /// Only two kinds exist here, so "0" reads back as Between and "1" as NotBetween.
    /// </summary>
    public enum BooleanTernaryExpressionType
    {
        [XmlEnum(Name = "0")]
        Between,
        [XmlEnum(Name = "1")]
        NotBetween
    }

    public enum UnaryExpressionType
    {
        [XmlEnum(Name = "0")]
        Positive,
        [XmlEnum(Name = "1")]
        Negative,
        [XmlEnum(Name = "2")]
        BitwiseNot
    }
}
