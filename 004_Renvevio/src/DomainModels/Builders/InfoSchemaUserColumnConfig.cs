/*
 * Maps InfoSchemaUserColumn onto the USER_TAB_COLUMNS view, with store types supplied by the
 * injected IDbTypeMapping. It is used to read a table's column names and COLUMN_ID positions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    internal class InfoSchemaUserColumnConfig : IEntityTypeConfiguration<InfoSchemaUserColumn>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaUserColumnConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public void Configure(EntityTypeBuilder<InfoSchemaUserColumn> entityType)
        {
            entityType.Property(e => e.TableName).HasColumn(_mapping, "TABLE_NAME", DbType.String, 128);

            entityType.Property(e => e.ColumnName).HasColumn(_mapping, "COLUMN_NAME", DbType.String, 128);

            entityType.Property(e => e.Seq).HasColumn(_mapping, "COLUMN_ID", DbType.Int32, 0);

            // Declared keyless because the view has no primary key. EF Core then materialises rows
            // without identity tracking.
            entityType.HasNoKey();

            entityType.ToView("USER_TAB_COLUMNS");
        }
    }
}
