/*
 * System variable kinds that XmlSerializer writes as their position numbers, from "0" for None to
 * "12" for UserUnitCode.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    public enum SystemVariableType
    { 
        /// <summary>
        /// None is both "0" in XML and the enum's default value, so an unset field reads as None.
        /// </summary>
        [XmlEnum(Name = "0")]None,
        [XmlEnum(Name = "1")]UserId,
        [XmlEnum(Name = "2")]UserName,
        [XmlEnum(Name = "3")]UserAccountName,
        [XmlEnum(Name = "4")]UserRoleName,
        [XmlEnum(Name = "5")]UserDepartment,
        [XmlEnum(Name = "6")]UserDepartmentCode,
        [XmlEnum(Name = "7")]UserParttimeDepartment,
        [XmlEnum(Name = "8")]CurrentDate,
        [XmlEnum(Name = "9")]CurrentDateTime,
        [XmlEnum(Name = "10")]UserLoginIp,
        [XmlEnum(Name = "11")]UserUnit,
        [XmlEnum(Name = "12")]UserUnitCode
        
        
    }
}
