/*
 * Tells EF Core how InfoSchemaParameter reads INFORMATION_SCHEMA.PARAMETERS, one row per routine
 * parameter. Each property goes to its column through HasColumn with the injected type mapping.
 * One property also gets a value conversion, and the entity is then made keyless and bound to the
 * view.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps InfoSchemaParameter onto INFORMATION_SCHEMA.PARAMETERS.
    /// </summary>
    internal class InfoSchemaParameterConfig : IEntityTypeConfiguration<InfoSchemaParameter>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaParameterConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaParameter> entityType)
        {
            entityType.Property(e => e.SpecificName).HasColumn(_mapping, "SPECIFIC_NAME", DbType.String, 128);
            entityType.Property(e => e.ParameterName).HasColumn(_mapping, "PARAMETER_NAME", DbType.String, 128);
            // Length 10 is enough for the longest mode, INOUT.
            entityType.Property(e => e.ParameterMode).HasColumn(_mapping, "PARAMETER_MODE", DbType.String, 10);
            entityType.Property(e => e.DataType).HasColumn(_mapping, "DATA_TYPE", DbType.String, 128);
            // The column is an int but the property is a string. The second lambda runs on read,
            // so 50 from the database becomes "50". The int.Parse lambda only runs when a value
            // goes to the database.
            entityType.Property(e => e.CharacterMaximumLength).HasColumn(_mapping, "CHARACTER_MAXIMUM_LENGTH", DbType.Int32)
                .HasConversion(v => int.Parse(v), v => v.ToString());
            entityType.Property(e => e.OrdinalPosition).HasColumn(_mapping, "ORDINAL_POSITION", DbType.Int32);
            // The column USER_DEFINED_TYPE_NAME lands in the property Udt_Name under its own name.
            entityType.Property(e => e.Udt_Name).HasColumn(_mapping, "USER_DEFINED_TYPE_NAME", DbType.String, 128);
            // A catalog view without a key: keyless and read-only for EF Core.
            entityType.HasNoKey();
            entityType.ToView("PARAMETERS", "INFORMATION_SCHEMA");
        }
    }
}
