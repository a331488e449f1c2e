/*
 * Maps hyperlink node entities to tb_sys_template_hyperlink_node. The owner, source and
 * destination field ids and a sequence number are bound as required integer columns through
 * HasColumn and the injected type mapping, and Id is the key.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateHyperLinkNodeEntityConfig : IEntityTypeConfiguration<TemplateHyperLinkNodeEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateHyperLinkNodeEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateHyperLinkNodeEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.FromField).HasColumn(_mapping, "from_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.DestField).HasColumn(_mapping, "dest_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", System.Data.DbType.Int32).IsRequired();
            // DestFieldName and RowState are kept off the table, so they are neither persisted nor
            // populated by queries.
            entityType.Ignore(e => e.DestFieldName);
            entityType.Ignore(e => e.RowState);
            #endregion

            // Id alone is the key and is never database-generated, so callers assign it before
            // insert.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_hyperlink_node");
        }
    }
}
