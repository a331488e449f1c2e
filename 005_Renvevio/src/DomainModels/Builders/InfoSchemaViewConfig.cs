/*
 * Maps the keyless InfoSchemaView entity onto information_schema.views. Catalog, schema, name and
 * the view's SQL text are bound to their view columns through HasColumn and the injected type
 * mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    class InfoSchemaViewConfig : IEntityTypeConfiguration<InfoSchemaView>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaViewConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaView> entityType)
        {
            entityType
                .Property(e => e.Catalog)
                .HasColumn(_mapping, "table_catalog", DbType.String, size: 128);

            entityType
                .Property(e => e.Schema)
                .HasColumn(_mapping, "table_schema", DbType.String, size: 128);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "table_name", DbType.String, size: 128);

            // view_definition holds the view's query text, which can be long, so it gets its own
            // size instead of the 128 used for names.
            entityType
                .Property(e => e.Definition)
                .HasColumn(_mapping, "view_definition", DbType.String, size: -1);


            // Keyless, so the rows are read-only.
            entityType.HasNoKey();
            entityType.ToView("views", "information_schema");
        }
    }
}
