/*
 * Maps InfoSchemaUserObject onto the USER_OBJECTS view, with store types taken from the injected
 * IDbTypeMapping. Stored procedures are listed by filtering these rows on OBJECT_TYPE.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    internal class InfoSchemaUserObjectConfig : IEntityTypeConfiguration<InfoSchemaUserObject>
    {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaUserObjectConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;

        }
        public void Configure(EntityTypeBuilder<InfoSchemaUserObject> entityType)
        {
            entityType.Property(e => e.Name).HasColumn(_mapping, "OBJECT_NAME", DbType.String, 128);

            entityType.Property(e => e.Type).HasColumn(_mapping, "OBJECT_TYPE", DbType.String, 4000);

            // Keyless, like the other views, so rows are read without tracking.
            entityType.HasNoKey();

            entityType.ToView("USER_OBJECTS");
        }
    }
}
