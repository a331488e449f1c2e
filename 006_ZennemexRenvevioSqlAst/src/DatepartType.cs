/*
 * Date parts whose XmlEnum attributes make XmlSerializer write each member as its position number
 * instead of its name, for example Month as "2" and Nanosecond as "12"; Year, at "0", is the
 * default value.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum DatepartType
    {
        [XmlEnum(Name = "0")]
        Year,
        [XmlEnum(Name = "1")]
        Quarter,
        [XmlEnum(Name = "2")]
        Month,
        [XmlEnum(Name = "3")]
        Dayofyear,
        [XmlEnum(Name = "4")]
        Day,
        [XmlEnum(Name = "5")]
        Week,
        [XmlEnum(Name = "6")]
        Weekday,
        [XmlEnum(Name = "7")]
        Hour,
        [XmlEnum(Name = "8")]
        Minute,
        [XmlEnum(Name = "9")]
        Second,
        [XmlEnum(Name = "10")]
        Millisecond,
        [XmlEnum(Name = "11")]
        Microsecond,
        [XmlEnum(Name = "12")]
        Nanosecond
    }
}
