/*
 * Maps the keyless InfoSchemaTable entity onto information_schema.tables. Catalog, schema, name
 * and table type are bound to their view columns through HasColumn and the injected type mapping,
 * and each row describes one relation visible to the connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    class InfoSchemaTableConfig : IEntityTypeConfiguration<InfoSchemaTable>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaTableConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaTable> entityType)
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

            // table_type tells kinds of relation apart, for example BASE TABLE from VIEW, so
            // callers can filter on Type.
            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "table_type", DbType.String, size: 128);


            // Keyless, so the rows are read-only.
            entityType.HasNoKey();
            entityType.ToView("tables", "information_schema");
        }
    }
}
