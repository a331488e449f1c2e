/*
 * Tells EF Core how InfoSchemaTable reads INFORMATION_SCHEMA.TABLES. Four properties are mapped
 * through HasColumn with the injected type mapping, then the entity is made keyless and bound to
 * the view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps InfoSchemaTable onto INFORMATION_SCHEMA.TABLES.
    /// </summary>
    internal class InfoSchemaTableConfig : IEntityTypeConfiguration<InfoSchemaTable>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaTableConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaTable> entityType)
        {
            entityType.Property(e => e.Catalog).HasColumn(_mapping, "TABLE_CATALOG", DbType.String, 128);
            entityType.Property(e => e.Schema).HasColumn(_mapping, "TABLE_SCHEMA", DbType.String, 128);
            entityType.Property(e => e.Name).HasColumn(_mapping, "TABLE_NAME", DbType.String, 128);
            // Unlike the name columns, this one is mapped as non-Unicode text. Length 10 fits the
            // longest value, "BASE TABLE", exactly.
            entityType.Property(e => e.Type).HasColumn(_mapping, "TABLE_TYPE", DbType.AnsiString, 10);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            // Mapped to a view, so EF Core only reads it and migrations leave it alone.
            entityType.ToView("TABLES", "INFORMATION_SCHEMA");
        }
    }
}
