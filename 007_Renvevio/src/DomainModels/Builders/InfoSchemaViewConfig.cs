/*
 * Tells EF Core how InfoSchemaView reads INFORMATION_SCHEMA.VIEWS. Catalog, schema, name and
 * definition are mapped through HasColumn with the injected type mapping, then the entity is made
 * keyless and bound to the view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps InfoSchemaView onto INFORMATION_SCHEMA.VIEWS.
    /// </summary>
    internal class InfoSchemaViewConfig : IEntityTypeConfiguration<InfoSchemaView>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaViewConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaView> entityType)
        {
            entityType.Property(e => e.Catalog).HasColumn(_mapping, "TABLE_CATALOG", DbType.String, 128);
            entityType.Property(e => e.Schema).HasColumn(_mapping, "TABLE_SCHEMA", DbType.String, 128);
            entityType.Property(e => e.Name).HasColumn(_mapping, "TABLE_NAME", DbType.String, 128);
            // The definition is mapped with length 4000, the widest column here, against 128 for
            // the name columns.
            entityType.Property(e => e.Definition).HasColumn(_mapping, "VIEW_DEFINITION", DbType.String, 4000);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            // ToView makes EF Core query the existing catalog view; nothing is created for it.
            entityType.ToView("VIEWS", "INFORMATION_SCHEMA");
        }
    }
}
