/*
 * Maps ApiCallEntity onto the tb_sys_api_call table for Entity Framework Core. The constructor
 * keeps the injected IDbTypeMapping. Configure passes that mapping to the HasColumn extension for
 * every mapped property, together with the column name, the DbType and, for text, a length. EF
 * Core calls Configure while it builds the model, so the mapping must already exist at that point.
 * Id is the key, and the caller supplies its values.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zennemex.Renvevio.Sql;

namespace Renvevio.DomainModels.Builders
{
    public class ApiCallEntityConfig : IEntityTypeConfiguration<ApiCallEntity>
    {
        private readonly IDbTypeMapping _mapping;

        public ApiCallEntityConfig(IDbTypeMapping mapping)
        {
            // Rejects a null mapping at construction, so every later HasColumn call in Configure
            // receives the same non-null instance.
            _mapping = mapping ?? throw new ArgumentNullException("mapping");
        }

        public void Configure(EntityTypeBuilder<ApiCallEntity> builder)
        {
            builder.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int64);

            builder.Property(e => e.Owner)
               .HasColumn(_mapping, "owner", DbType.Int64);

            builder.Property(e => e.Name)
                .HasColumn(_mapping, "name", DbType.String, 64);

            // State is stored in the is_active flag, so the property name and the column name
            // differ here.
            builder.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean);

            builder.Property(e => e.Type)
                .HasColumn(_mapping, "type", DbType.Int32);

            builder.Property(e => e.Method)
                .HasColumn(_mapping, "method", DbType.String, 10);

            builder.Property(e => e.RequestUri)
                .HasColumn(_mapping, "request_uri", DbType.String, 1024);

            builder.Property(e => e.ExpiresIn)
                .HasColumn(_mapping, "expires_in", DbType.Int32);

            builder.Property(e => e.TokenPath)
                .HasColumn(_mapping, "token_path", DbType.String, 512);

            builder.Property(e => e.TemplateId)
                .HasColumn(_mapping, "template_id", DbType.Int32);

            builder.Property(e => e.SheetId)
                .HasColumn(_mapping, "sheet_id", DbType.Int32);

            builder.Property(e => e.AutoCollection)
                .HasColumn(_mapping, "is_auto_collection", DbType.Boolean);

            builder.Property(e => e.CollectionType)
                .HasColumn(_mapping, "collection_type", DbType.Int32);

            builder.Property(e => e.CronExpression)
                .HasColumn(_mapping, "cron_expression", DbType.String, -1);

            builder.Property(e => e.CollectionFrequencyType)
               .HasColumn(_mapping, "collection_frequency_type", DbType.Int32);

            builder.Property(e => e.RepeatType)
               .HasColumn(_mapping, "repeat_type", DbType.Int32);

            builder.Property(e => e.StartTime)
                .HasColumn(_mapping, "start_time", DbType.DateTime);

            // key
            builder.HasKey(k => k.Id);

            // EF Core never generates Id values. Each new entity needs its Id set before it is
            // added, or it is inserted with the default 0, and two such entities clash as
            // duplicate keys.
            builder.Property(t => t.Id).ValueGeneratedNever();

            builder.ToTable("tb_sys_api_call");

            // With ChangedNotifications, EF Core keeps no snapshot and learns of edits only from
            // PropertyChanged events. ApiCallEntity must therefore implement
            // INotifyPropertyChanged, and every mapped setter must raise that event or the change
            // is not saved.
            builder.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);

        }
    }
}
