/*
 * Sort direction and row-uniqueness options, written by XmlSerializer as numeric strings; both
 * enums start with NotSpecified, serialized as "0" and the default, so an unset field reads as
 * NotSpecified.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum SortOrder
    {
        [XmlEnum(Name = "0")]
        NotSpecified,
        [XmlEnum(Name = "1")]
        Ascending,
        [XmlEnum(Name = "2")]
        Descending,
        [XmlEnum(Name = "3")]
        CnAscending,
        [XmlEnum(Name = "4")]
        CnDescending
    }

    public enum UniqueRowFilter
    {
        [XmlEnum(Name = "0")]
        NotSpecified,
        [XmlEnum(Name = "1")]
        All,
        [XmlEnum(Name = "2")]
        Distinct
    }
}
