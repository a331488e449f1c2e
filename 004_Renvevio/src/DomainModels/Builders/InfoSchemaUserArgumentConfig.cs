/*
 * Maps InfoSchemaUserArgument onto the USER_ARGUMENTS view. Each property is bound to a column
 * through the HasColumn extension, which takes its store type from the injected IDbTypeMapping.
 * Procedure arguments are read through this mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    internal class InfoSchemaUserArgumentConfig : IEntityTypeConfiguration<InfoSchemaUserArgument>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaUserArgumentConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;

        }
        public void Configure(EntityTypeBuilder<InfoSchemaUserArgument> entityType)
        {
            entityType.Property(e => e.Name).HasColumn(_mapping, "OBJECT_NAME", DbType.String, 128);

            entityType.Property(e => e.ParameterName).HasColumn(_mapping, "ARGUMENT_NAME", DbType.String, 128);

            entityType.Property(e => e.Length).HasColumn(_mapping, "DATA_LENGTH", DbType.Int64, 0);

            entityType.Property(e => e.Seq).HasColumn(_mapping, "POSITION", DbType.Int64, 0);

            entityType.Property(e => e.Type).HasColumn(_mapping, "DATA_TYPE", DbType.String, -1);

            // The view exposes no primary key, and EF Core requires either a key or HasNoKey.
            // Keyless rows are read only, never tracked.
            entityType.HasNoKey();

            entityType.ToView("USER_ARGUMENTS");
        }
    }
}
