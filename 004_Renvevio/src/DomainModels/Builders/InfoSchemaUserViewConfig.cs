/*
 * Maps the keyless InfoSchemaUserView entity onto the USER_VIEWS catalog view, so EF Core can
 * query view names, with column typing done through the injected IDbTypeMapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using System;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders {
    internal class InfoSchemaUserViewConfig : IEntityTypeConfiguration<InfoSchemaUserView> {
        private readonly IDbTypeMapping _mapping;

        public InfoSchemaUserViewConfig(IDbTypeMapping mapping) {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<InfoSchemaUserView> entityType) {
            entityType.Property(e => e.Name).HasColumn(_mapping, "VIEW_NAME", System.Data.DbType.String, 128);
            entityType.HasNoKey();
            // Because this uses ToView rather than ToTable, EF Core migrations do not try to
            // create or alter USER_VIEWS.
            entityType.ToView("USER_VIEWS");
        }
    }
}
