/*
 * Maps ApiCallParameterEntity onto tb_sys_api_param for EF Core. Configure sends each property
 * through HasColumn with the constructor's IDbTypeMapping, giving the column name, the DbType and,
 * for text, a length. Id is the key and is assigned by the caller. Change detection relies on
 * property-change events.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zennemex.Renvevio.Sql;

namespace Renvevio.DomainModels.Builders
{
    public class ApiCallParameterEntityConfig : IEntityTypeConfiguration<ApiCallParameterEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public ApiCallParameterEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping ?? throw new ArgumentNullException("mapping");
        }

        public void Configure(EntityTypeBuilder<ApiCallParameterEntity> builder)
        {
            builder.Property(e => e.Id)
               .HasColumn(_mapping, "id", DbType.Int64);

            builder.Property(e => e.Owner)
                .HasColumn(_mapping, "owner", DbType.Int64);

            builder.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean);

            // Seq is stored as a plain int column. Nothing here enforces uniqueness or any
            // ordering of its values.
            builder.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32);

            builder.Property(e => e.Name)
                .HasColumn(_mapping, "name", DbType.String, 64);

            builder.Property(e => e.KeyName)
              .HasColumn(_mapping, "keyname", DbType.String, 64);

            builder.Property(e => e.Type)
              .HasColumn(_mapping, "type", DbType.Int32);

            builder.Property(e => e.Location)
              .HasColumn(_mapping, "location", DbType.Int32);

            builder.Property(e => e.Description)
                .HasColumn(_mapping, "description", DbType.String, 256);

            builder.Property(e => e.DefaultValue)
                .HasColumn(_mapping, "default_value", DbType.String, -1);

            // key
            builder.HasKey(k => k.Id);

            // Because value generation is off, a new parameter inserted without an Id goes in with
            // 0.
            builder.Property(t => t.Id).ValueGeneratedNever();

            builder.ToTable("tb_sys_api_param");

            // ApiCallParameterEntity must implement INotifyPropertyChanged, and EF Core checks
            // this when it builds the model.
            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);

        }
    }
}
