/*
 * Each operator is written to XML as its number in text through XmlEnum, so renaming a member
 * keeps stored XML readable, while renumbering one breaks it.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// The operator of a SET assignment: =, +=, -=, *=, /=, %=, &amp;=, |= or ^=.
    /// </summary>
    public enum AssignmentKind
    {
        [XmlEnum(Name = "0")]
        Equals = 0,
        [XmlEnum(Name = "1")]
        AddEquals = 1,
        [XmlEnum(Name = "2")]
        SubtractEquals = 2,
        [XmlEnum(Name = "3")]
        MultiplyEquals = 3,
        [XmlEnum(Name = "4")]
        DivideEquals = 4,
        [XmlEnum(Name = "5")]
        ModEquals = 5,
        [XmlEnum(Name = "6")]
        BitwiseAndEquals = 6,
        [XmlEnum(Name = "7")]
        BitwiseOrEquals = 7,
        [XmlEnum(Name = "8")]
        BitwiseXorEquals = 8,
    }
}
