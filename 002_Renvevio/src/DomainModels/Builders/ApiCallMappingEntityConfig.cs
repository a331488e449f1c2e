/*
 * Maps ApiCallMappingEntity onto the tb_sys_api_mapping table. The injected IDbTypeMapping is
 * passed to HasColumn along with each column name, DbType and string length. Id is the key, and
 * the caller assigns its values.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zennemex.Renvevio.Sql;

namespace Renvevio.DomainModels.Builders
{
    public class ApiCallMappingEntityConfig : IEntityTypeConfiguration<ApiCallMappingEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public ApiCallMappingEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping ?? throw new ArgumentNullException("mapping");
        }

        public void Configure(EntityTypeBuilder<ApiCallMappingEntity> builder)
        {
            builder.Property(e => e.Id)
               .HasColumn(_mapping, "id", DbType.Int64);

            builder.Property(e => e.Owner)
                .HasColumn(_mapping, "owner", DbType.Int64);

            builder.Property(e => e.Name)
              .HasColumn(_mapping, "name", DbType.String, 64);

            builder.Property(e => e.Location)
                .HasColumn(_mapping, "location", DbType.String, 64);

            builder.Property(e => e.Type)
                .HasColumn(_mapping, "type", DbType.Int32);

            builder.Property(e => e.FieldId)
                .HasColumn(_mapping, "field_id", DbType.Int32);
            // key
            builder.HasKey(k => k.Id);
            // Neither the database nor EF Core generates Id, so callers must set it before
            // inserting.
            builder.Property(t => t.Id).ValueGeneratedNever();
            builder.ToTable("tb_sys_api_mapping");
            // Edits are detected through PropertyChanged notifications rather than snapshots, so
            // the entity's setters must raise that event.
            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
