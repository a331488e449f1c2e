using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Maps the model's column descriptions onto PostgreSQL: lower-case names (so hand-written
    /// queries need no quotes), the length of text columns and the precision of numeric ones.
    /// Every other store type is the one Npgsql gives the property's CLR type, so a description
    /// such as Int64 on an int property can not set a type Npgsql does not read into it.
    /// </summary>
    public class PostgreDbTypeMapping : IDbTypeMapping
    {
        public void Mapping(PropertyBuilder property, string name, DbType dbType, int size = 0, int scale = 0)
        {
            property.HasColumnName(DefaultCase(name));

            switch (dbType)
            {
                case DbType.String:
                case DbType.AnsiString:
                case DbType.StringFixedLength:
                case DbType.AnsiStringFixedLength:
                    // 0 or -1 (unbounded) leave the column text.
                    if (size > 0)
                    {
                        property.HasMaxLength(size);
                    }
                    break;
                case DbType.Decimal:
                    if (size > 0)
                    {
                        property.HasColumnType($"numeric({size},{scale})");
                    }
                    break;
            }
        }

        public string DefaultCase(string s) => s?.ToLowerInvariant();
    }
}
