/*
 * Configures how EF Core stores the template file entity in tb_sys_template_file. Each member is
 * bound through HasColumn with the injected type mapping: an Id key, the binary workbook and JSON
 * payloads, a version, a hash and an update time.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateFileEntityConfig : IEntityTypeConfiguration<TemplateFileEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateFileEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateFileEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.TemplateFile07).HasColumn(_mapping, "file_excel_2007", DbType.Binary, -1);
            entityType.Property(e => e.TemplateJson).HasColumn(_mapping, "file_web_json", DbType.String, -1);
            entityType.Property(e => e.Version).HasColumn(_mapping, "file_version", DbType.Int32).IsRequired();
            entityType.Property(e => e.Hash).HasColumn(_mapping, "hash", DbType.Binary, 100);
            entityType.Property(e => e.UpdateTime).HasColumn(_mapping, "up_datetime", DbType.DateTime);

            // Match has no column, so it is neither persisted nor read back from the table.
            entityType.Ignore(e => e.Match);
            #endregion

            // Id is the single key and is never database-generated, so it must be assigned before
            // the row is added.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_file");
        }
    }
}
