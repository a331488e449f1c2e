/*
 * Maps large file records, including their binary content and a file path, onto tb_sys_largefile,
 * with column types resolved through the injected IDbTypeMapping. Id is assigned by the caller and
 * CreateDate may be null. Change tracking uses the ChangedNotifications strategy, which requires
 * the entity type to implement INotifyPropertyChanged and to raise it for every change.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class LargeFileEntityConfig : IEntityTypeConfiguration<LargeFileEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public LargeFileEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LargeFileEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "file_name", DbType.String, 256);
            entityType.Property(e => e.FileType)
                .HasColumn(_mapping, "file_type", DbType.AnsiString, 256);
            entityType.Property(e => e.Size)
                .HasColumn(_mapping, "file_size", DbType.Int32)
                .IsRequired();
            // This binary column holds the file bytes. Under the notification strategy set below,
            // EF Core does not keep a snapshot copy of this array to compare on save.
            entityType.Property(e => e.Files)
                .HasColumn(_mapping, "file_content", DbType.Binary, -1);
            entityType.Property(e => e.Path)
                .HasColumn(_mapping, "file_path", DbType.AnsiString, 256);
            // IsRequired(false) makes the column nullable, so a record can be saved without a
            // creation date.
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime)
                .IsRequired(false);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // The caller must assign Id, because EF Core will not generate it.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_largefile");

            //!important
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
