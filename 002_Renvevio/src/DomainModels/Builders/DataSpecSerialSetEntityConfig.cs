/*
 * Maps the serial set entity onto tb_sys_dataspec_serial_set. Each row holds an owner and user,
 * optional record, template and field ids, Seq, periodic and serial codes, three dates, reuse
 * type, state and version, with columns named and typed through HasColumn and the shared
 * IDbTypeMapping. The string key is generated on insert by SequentialGuidStringGenerator. The
 * entity is tracked through change notifications, so it must raise PropertyChanged for EF Core to
 * notice edits.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Update.Internal;

namespace Renvevio.DomainModels.Builders
{
    public class DataSpecSerialSetEntityConfig : IEntityTypeConfiguration<DataSpecSerialSetEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecSerialSetEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecSerialSetEntity> entityType)
        {
            // Id is marked required explicitly here, unlike in the log configuration, though as a
            // primary key it is non-nullable in either case.
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.AnsiString, 36, 0)
                .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.UserId)
                .HasColumn(_mapping, "user_id", DbType.Int32, 0, 0)
                .IsRequired();

            // RecordId, TemplateId and FieldId are optional, so their properties must be nullable
            // types and a row may leave any of them null.
            entityType.Property(e => e.RecordId)
                .HasColumn(_mapping, "record_id", DbType.Int32, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.TemplateId)
                .HasColumn(_mapping, "template_id", DbType.Int32, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.FieldId)
                .HasColumn(_mapping, "field_id", DbType.Int32, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.PeriodicCode)
                .HasColumn(_mapping, "periodic_code", DbType.String, 128, 0);

            entityType.Property(e => e.SerialCode)
                .HasColumn(_mapping, "serial_code", DbType.String, 128, 0);

            // Date columns here use a date_ prefix, as in date_created, date_expired and
            // date_updated, not the create_date name used by sibling tables.
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "date_created", DbType.DateTime, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.ExpiredDate)
                .HasColumn(_mapping, "date_expired", DbType.DateTime, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.ReuseType)
                .HasColumn(_mapping, "reuse_type", DbType.Int32, 0, 0)
                .IsRequired();

            // State is an Int32 column named state here, not the is_active Boolean that State maps
            // to in the serial and log configurations.
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "state", DbType.Int32, 0, 0)
                .IsRequired();

            // UpateDate maps to date_updated with DbType.DateTime2, while the other two dates use
            // DbType.DateTime.
            entityType.Property(e => e.UpateDate)
                .HasColumn(_mapping, "date_updated", DbType.DateTime2, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.Version)
                .HasColumn(_mapping, "version", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.HasKey(e => e.Id);
            // EF Core runs the generator only when an added entity still has a null Id, so a
            // caller-assigned string is kept.
            entityType.Property(e => e.Id)
                .HasValueGenerator(typeof(SequentialGuidStringGenerator))
                .ValueGeneratedOnAdd();

            entityType.ToTable("tb_sys_dataspec_serial_set");

            // With ChangedNotifications, EF Core requires the entity to implement
            // INotifyPropertyChanged. It stops scanning this entity for changes, so a setter that
            // does not raise PropertyChanged leaves that edit unsaved.
            entityType.HasChangeTrackingStrategy(Microsoft.EntityFrameworkCore.ChangeTrackingStrategy.ChangedNotifications);
        }

    }
}
