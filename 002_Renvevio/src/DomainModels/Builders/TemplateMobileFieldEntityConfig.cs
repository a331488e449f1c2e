/*
 * Maps mobile layout field entities to tb_sys_template_mobile_field. Each property is bound to a
 * column via HasColumn with the injected type mapping, a DbType and, for strings, a length. Id and
 * Owner are explicitly required, while the rest keep the nullability EF infers from their CLR
 * types. Id is the sole key and is supplied by the caller.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateMobileFieldEntityConfig : IEntityTypeConfiguration<TemplateMobileFieldEntity>
    {
        /// <summary>
        /// Stored for the HasColumn calls in Configure; it is protected so a subclass overriding
        /// the virtual Configure can reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public TemplateMobileFieldEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateMobileFieldEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.FieldId).HasColumn(_mapping, "field_id", DbType.Int32);
            entityType.Property(e => e.FieldName).HasColumn(_mapping, "field_name", DbType.String, 64);
            entityType.Property(e => e.Content).HasColumn(_mapping, "content", DbType.String, 1000);
            entityType.Property(e => e.TitleHide).HasColumn(_mapping, "is_title_hide", DbType.Boolean);
            entityType.Property(e => e.TitlePosition).HasColumn(_mapping, "title_position", DbType.Int32);
            entityType.Property(e => e.TitleIcon).HasColumn(_mapping, "title_icon", DbType.Int32);
            entityType.Property(e => e.ContentIcon).HasColumn(_mapping, "content_icon", DbType.Int32);
            entityType.Property(e => e.Align).HasColumn(_mapping, "align", DbType.Int32);
            entityType.Property(e => e.Style).HasColumn(_mapping, "style", DbType.String, 1000);
            entityType.Property(e => e.Tip).HasColumn(_mapping, "tip", DbType.String, 512);
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32);
            entityType.Property(e => e.DisplayWidth).HasColumn(_mapping, "display_width", DbType.Int32);
            #endregion

            entityType.HasKey(e => e.Id);
            // With ValueGeneratedNever, an Id left at zero is inserted as zero rather than being
            // replaced by a database value.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_mobile_field");
        }
    }
}
