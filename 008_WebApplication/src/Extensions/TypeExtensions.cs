/*
 * Maps a CLR type to the DataFieldType of the field model by its TypeCode, so every width and
 * signedness of integer lands on the single Integer value.
 */
using System;
using Renvevio.DomainModels;

namespace WebApplication.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The field base type of a column's CLR type (the inverse of the core's base type to CLR type mapping).
        /// </summary>
        public static DataFieldType ToBaseType(this Type type)
        {
            // int? becomes int here, so a nullable column gets the same base type as a
            // non-nullable one; without this, TypeCode would be Object and fall to Unknown.
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                case TypeCode.Char:
                    return DataFieldType.Text;
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return DataFieldType.Integer;
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return DataFieldType.Numeric;
                case TypeCode.DateTime:
                    return DataFieldType.Datetime;
                case TypeCode.Boolean:
                    return DataFieldType.Boolean;
                // Object, DBNull, Empty and any non-primitive type, such as Guid, byte[] or
                // DateTimeOffset, end here.
                default:
                    return DataFieldType.Unknown;
            }
        }
    }
}
