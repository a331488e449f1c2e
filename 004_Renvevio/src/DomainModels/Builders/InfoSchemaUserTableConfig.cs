/*
 * Maps the keyless InfoSchemaUserTable entity onto the USER_TABLES catalog view, so EF Core can
 * read table names, with column typing done through the injected IDbTypeMapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using System;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders {
    internal class InfoSchemaUserTableConfig : IEntityTypeConfiguration<InfoSchemaUserTable> {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaUserTableConfig(IDbTypeMapping mapping) {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaUserTable> entityType) {
            entityType.Property(e => e.Name).HasColumn(_mapping, "TABLE_NAME", System.Data.DbType.String, 128);
            // With no key, EF Core returns these rows as read-only query results and does not
            // track changes to them.
            entityType.HasNoKey();
            entityType.ToView("USER_TABLES");
        }
    }
}
