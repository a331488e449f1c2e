/*
 * Maps small file records, whose bytes are stored in the row, onto tb_sys_smallfile, with column
 * types resolved through the injected IDbTypeMapping. The columns match the large file mapping,
 * except that there is no file_path. No change tracking strategy is set here, so EF Core's default
 * snapshot tracking applies.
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
    public class SmallFileEntityConfig : IEntityTypeConfiguration<SmallFileEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public SmallFileEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<SmallFileEntity> entityType)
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
            // Size is stored in its own column, and nothing in this mapping ties it to the length
            // of the content column.
            entityType.Property(e => e.Size)
                .HasColumn(_mapping, "file_size", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Files)
                .HasColumn(_mapping, "file_content", DbType.Binary, -1);
            // This column is nullable, so a record may be saved without a creation date.
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime)
                .IsRequired(false);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // The key is assigned by the caller, and EF Core does not generate it.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_smallfile");
        }
    }
}
