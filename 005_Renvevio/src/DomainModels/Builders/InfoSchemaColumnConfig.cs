/*
 * Maps the keyless InfoSchemaColumn entity onto the information_schema.columns view. Each property
 * is bound to its standard view column through the HasColumn extension and the injected type
 * mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    class InfoSchemaColumnConfig : IEntityTypeConfiguration<InfoSchemaColumn>
    {
        private readonly IDbTypeMapping _mapping;

        /// <summary>
        /// Every HasColumn call below uses this mapping, so the configuration can only be built
        /// with one in hand.
        /// </summary>
        public InfoSchemaColumnConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaColumn> entityType)
        {
            entityType
                .Property(e => e.Catalog)
                .HasColumn(_mapping, "table_catalog", DbType.String, size: 128);

            entityType
                .Property(e => e.Schema)
                .HasColumn(_mapping, "table_schema", DbType.String, size: 128);

            entityType
                .Property(e => e.TableName)
                .HasColumn(_mapping, "table_name", DbType.String, size: 128);


            entityType
                .Property(e => e.ColumnName)
                .HasColumn(_mapping, "column_name", DbType.String, size: 128);

            // ordinal_position is the column's place in its table, counted from 1, so sorting on
            // Seq gives the table's column order.
            entityType
                .Property(e => e.Seq)
                .HasColumn(_mapping, "ordinal_position", DbType.Int64);

            // The view has no primary key, and EF Core reads a keyless entity only through queries
            // and never tracks it for saving.
            entityType.HasNoKey();
            entityType.ToView("columns", "information_schema");
        }
    }
}
