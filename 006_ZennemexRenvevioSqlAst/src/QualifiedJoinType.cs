/*
 * Qualified join kinds, which XmlSerializer writes as the strings "0" to "3" rather than as names.
 */
using System;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    #region QualifiedJoin Type

    public enum QualifiedJoinType
    {
        [XmlEnum(Name = "0")]
        Inner,
        [XmlEnum(Name = "1")]
        LeftOuter,
        [XmlEnum(Name = "2")]
        RightOuter,
        [XmlEnum(Name = "3")]
        FullOuter
    }

    #endregion
}
