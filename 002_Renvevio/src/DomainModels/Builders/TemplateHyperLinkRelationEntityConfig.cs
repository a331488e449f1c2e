/*
 * Maps relation entities to tb_sys_template_link_relation. Each relation carries a template id, a
 * field id and a link id, and every column is marked required, with Id as the key.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateHyperLinkRelationEntityConfig : IEntityTypeConfiguration<TemplateHyperLinkRelationEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateHyperLinkRelationEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateHyperLinkRelationEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.TemplateId).HasColumn(_mapping, "templateid", DbType.Int32).IsRequired();
            entityType.Property(e => e.FieldId).HasColumn(_mapping, "fieldid", DbType.Int32).IsRequired();
            entityType.Property(e => e.LinkId).HasColumn(_mapping, "linkid", DbType.Int32).IsRequired();
            #endregion

            // Id is assigned by the caller: ValueGeneratedNever stops EF from expecting a
            // database-generated value, so an unset int Id is inserted as zero.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_link_relation");
        }
    }
}
