/*
 * Maps a property to a SQL Server column with its name unchanged and a store type chosen from its
 * DbType, size and scale; a DbType with no case below throws NotSupportedException.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.SqlServer.Infrastructure
{
    /// <summary>
    /// Maps a property to its SQL Server column: the name as given (SQL Server keeps the case of
    /// names) and the store type of the DbType; a size of 0 means max for text and binary.
    /// </summary>
    public class SqlServerDbTypeMapping : IDbTypeMapping
    {
        public void Mapping(PropertyBuilder property, string name, DbType dbType, int size = 0, int scale = 0)
        {
            property.HasColumnName(name).HasColumnType(StoreType(dbType, size, scale));
        }

        public string DefaultCase(string s) => s;

        private static string StoreType(DbType dbType, int size, int scale)
        {
            // Any size not above zero, a negative one included, becomes max: String with size 0
            // gives nvarchar(max), and with size 50 nvarchar(50).
            string length = size > 0 ? size.ToString() : "max";

            switch (dbType)
            {
                case DbType.String: return $"nvarchar({length})";
                case DbType.AnsiString: return $"varchar({length})";
                // Fixed-length types have no max form, so the length is raised to at least 1: size
                // 0 gives nchar(1).
                case DbType.StringFixedLength: return $"nchar({Math.Max(size, 1)})";
                case DbType.AnsiStringFixedLength: return $"char({Math.Max(size, 1)})";
                case DbType.Binary: return $"varbinary({length})";
                case DbType.Boolean: return "bit";
                case DbType.Byte: return "tinyint";
                case DbType.Int16: return "smallint";
                case DbType.Int32: return "int";
                case DbType.Int64: return "bigint";
                case DbType.Single: return "real";
                case DbType.Double: return "float";
                case DbType.Decimal:
                case DbType.Currency:
                // Size acts as the precision here, so size 10 with scale 4 gives decimal(10, 4);
                // without a size the scale is ignored and decimal(18, 2) is used.
                case DbType.VarNumeric: return size > 0 ? $"decimal({size}, {scale})" : "decimal(18, 2)";
                case DbType.Date: return "date";
                case DbType.Time: return "time";
                case DbType.DateTime: return "datetime";
                case DbType.DateTime2: return "datetime2";
                case DbType.DateTimeOffset: return "datetimeoffset";
                case DbType.Guid: return "uniqueidentifier";
                case DbType.Xml: return "xml";
                default: throw new NotSupportedException($"DbType {dbType} has no SQL Server column type.");
            }
        }
    }
}
