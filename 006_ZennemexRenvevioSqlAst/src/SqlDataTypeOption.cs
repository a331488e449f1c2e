/*
 * Lists the built-in SQL types a data type reference can carry, and how each one is saved to XML.
 * Every member's XmlEnum name is its own number as text, so saved XML holds "7" rather than "Int".
 * Renaming a member therefore leaves saved files readable, but changing a number changes what old
 * files read back as.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// The built-in types a SqlDataTypeReference can name (the list in its grammar comment).
    /// None, the zero value, is a type known only by its Name.
    /// </summary>
    public enum SqlDataTypeOption
    {
        /// <summary>
        /// None is zero, so a reference whose option was never set reads as None. The type is then
        /// known only by its Name.
        /// </summary>
        [XmlEnum(Name = "0")] None = 0,
        [XmlEnum(Name = "1")] BigInt = 1,
        [XmlEnum(Name = "2")] Numeric = 2,
        [XmlEnum(Name = "3")] Bit = 3,
        [XmlEnum(Name = "4")] SmallInt = 4,
        [XmlEnum(Name = "5")] Decimal = 5,
        [XmlEnum(Name = "6")] SmallMoney = 6,
        [XmlEnum(Name = "7")] Int = 7,
        [XmlEnum(Name = "8")] TinyInt = 8,
        [XmlEnum(Name = "9")] Money = 9,
        [XmlEnum(Name = "10")] Float = 10,
        [XmlEnum(Name = "11")] Real = 11,
        [XmlEnum(Name = "12")] Date = 12,
        [XmlEnum(Name = "13")] DateTimeOffset = 13,
        [XmlEnum(Name = "14")] DateTime2 = 14,
        [XmlEnum(Name = "15")] SmallDateTime = 15,
        [XmlEnum(Name = "16")] DateTime = 16,
        [XmlEnum(Name = "17")] Time = 17,
        [XmlEnum(Name = "18")] Char = 18,
        [XmlEnum(Name = "19")] VarChar = 19,
        [XmlEnum(Name = "20")] Text = 20,
        [XmlEnum(Name = "21")] NChar = 21,
        [XmlEnum(Name = "22")] NVarChar = 22,
        [XmlEnum(Name = "23")] NText = 23,
        [XmlEnum(Name = "24")] Binary = 24,
        [XmlEnum(Name = "25")] VarBinary = 25,
        [XmlEnum(Name = "26")] Image = 26,
        [XmlEnum(Name = "27")] Cursor = 27,
        /// <summary>
        /// The name stays Sql_Variant as written; only "28" reaches the XML, so the underscore
        /// never shows in saved data.
        /// </summary>
        [XmlEnum(Name = "28")] Sql_Variant = 28,
        [XmlEnum(Name = "29")] Table = 29,
        [XmlEnum(Name = "30")] Timestamp = 30,
        [XmlEnum(Name = "31")] UniqueIdentifier = 31,
        [XmlEnum(Name = "32")] Xml = 32,
        [XmlEnum(Name = "33")] Geography = 33,
        [XmlEnum(Name = "34")] Geometry = 34,
        /// <summary>
        /// A new member needs a new number and a matching XmlEnum name. Reusing a number would make
        /// two names save and load as one, as EqualsTo does with Equals in BooleanComparisonType.
        /// </summary>
        [XmlEnum(Name = "35")] HierarchyId = 35,
    }
}
