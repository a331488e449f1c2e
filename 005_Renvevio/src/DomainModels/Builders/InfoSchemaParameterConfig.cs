/*
 * Maps the keyless InfoSchemaParameter entity onto the information_schema.parameters view, so the
 * parameters of routines can be read through EF Core queries. Each property gets a column name, a
 * DbType and, for strings, a size through HasColumn. Every HasColumn call is given the
 * IDbTypeMapping supplied at construction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    class InfoSchemaParameterConfig : IEntityTypeConfiguration<InfoSchemaParameter>
    {
        /// <summary>
        /// Database-specific type mapping that every HasColumn call in Configure receives; it is
        /// set once in the constructor.
        /// </summary>
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaParameterConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaParameter> entityType)
        {
            entityType
                .Property(e => e.Catalog)
                .HasColumn(_mapping, "specific_catalog", DbType.String, size: 128);

            entityType
                .Property(e => e.Schema)
                .HasColumn(_mapping, "specific_schema", DbType.String, size: 128);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "specific_name", DbType.String, size: 128);

            entityType
                .Property(e => e.ParameterName)
                .HasColumn(_mapping, "parameter_name", DbType.String, size: 128);

            // This column is null for parameters that are not character types, so the property is
            // a nullable long.
            entityType
                .Property(e => e.Length)
                .HasColumn(_mapping, "character_maximum_length", DbType.Int64);

            entityType
                .Property(e => e.Seq)
                .HasColumn(_mapping, "ordinal_position", DbType.Int64);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "data_type", DbType.String, size: -1);

            // A view row has no primary key, so the entity is keyless: EF Core can query its rows
            // but will not track or save them.
            entityType.HasNoKey();
            entityType.ToView("parameters", "information_schema");
        }
    }
}
