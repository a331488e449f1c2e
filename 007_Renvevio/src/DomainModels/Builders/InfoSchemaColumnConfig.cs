/*
 * Tells EF Core how InfoSchemaColumn reads INFORMATION_SCHEMA.COLUMNS. Configure maps each
 * property to its column through HasColumn, using the injected type mapping, a DbType and, for
 * text columns, a length. It then marks the entity keyless and binds it to the view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps InfoSchemaColumn onto INFORMATION_SCHEMA.COLUMNS.
    /// </summary>
    internal class InfoSchemaColumnConfig : IEntityTypeConfiguration<InfoSchemaColumn>
    {
        /// <summary>
        /// Given once at construction and passed to every HasColumn call in Configure.
        /// </summary>
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaColumnConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaColumn> entityType)
        {
            // 128 is the length SQL Server uses for object names in the catalog views.
            entityType.Property(e => e.Catalog).HasColumn(_mapping, "TABLE_CATALOG", DbType.String, 128);
            entityType.Property(e => e.Schema).HasColumn(_mapping, "TABLE_SCHEMA", DbType.String, 128);
            entityType.Property(e => e.TableName).HasColumn(_mapping, "TABLE_NAME", DbType.String, 128);
            entityType.Property(e => e.ColumnName).HasColumn(_mapping, "COLUMN_NAME", DbType.String, 128);
            entityType.Property(e => e.Seq).HasColumn(_mapping, "ORDINAL_POSITION", DbType.Int32);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            // Because the entity is mapped with ToView, EF Core queries the existing view and
            // migrations do not create it.
            entityType.ToView("COLUMNS", "INFORMATION_SCHEMA");
        }
    }
}
