/*
 * Maps the keyless InfoSchemaRoutine entity onto the information_schema.routines view. Each
 * property gets a column name, a DbType and a size through HasColumn, using the IDbTypeMapping
 * passed to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    class InfoSchemaRoutineConfig : IEntityTypeConfiguration<InfoSchemaRoutine>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaRoutineConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaRoutine> entityType)
        {
            entityType
                .Property(e => e.Catalog)
                .HasColumn(_mapping, "routine_catalog", DbType.String, size: 128);

            entityType
                .Property(e => e.Schema)
                .HasColumn(_mapping, "routine_schema", DbType.String, size: 128);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "routine_name", DbType.String, size: 128);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "routine_type", DbType.String, size: 4000);

            // SpecificName reads the specific_name column, which InfoSchemaParameter maps as Name,
            // so a routine's parameters can be matched to the routine by that value.
            entityType
                .Property(e => e.SpecificName)
                .HasColumn(_mapping, "specific_name", DbType.String, size: 128);


            // Keyless, because rows of the view are only read and need no identity tracking.
            entityType.HasNoKey();
            entityType.ToView("routines", "information_schema");
        }
    }
}
