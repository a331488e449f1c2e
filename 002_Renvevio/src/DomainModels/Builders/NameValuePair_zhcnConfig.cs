/*
 * Maps NameValuePair_zhcn onto table tb_sys_namevalue_zhcn, with an Int32 Id key and a single
 * string value column. Each column's type is passed through the injected IDbTypeMapping, and EF
 * Core calls Configure once while it builds the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class NameValuePair_zhcnConfig : IEntityTypeConfiguration<NameValuePair_zhcn>
    {
        protected readonly IDbTypeMapping _mapping;

        public NameValuePair_zhcnConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public void Configure(EntityTypeBuilder<NameValuePair_zhcn> entityType)
        {
            // Build column mappings
            entityType
                .Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0);

            entityType
                .Property(e => e.Value)
                .HasColumn(_mapping, "value", DbType.String, 256, 0);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // The database and EF never generate Id values, so callers must assign each Id before
            // inserting a row.
            entityType
                .Property(e => e.Id)
                .ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_namevalue_zhcn");

            // ChangedNotifications makes EF Core track edits through the entity's own change
            // notifications instead of snapshots, so the entity type must raise those
            // notifications.
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
