/*
 * Maps template label entities to tb_sys_template_label. The owner, sequence, active flag, name
 * and two style strings are bound through HasColumn with the injected type mapping, and the entity
 * is keyed on Id.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateLabelEntityConfig : IEntityTypeConfiguration<TemplateLabelEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateLabelEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateLabelEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", System.Data.DbType.String, 64).IsRequired();
            // Only Id, Owner, Seq, State and Name are marked required. Origin and Option keep the
            // nullability EF infers, with Origin passing 4000 and Option passing -1 as the length.
            entityType.Property(e => e.Origin).HasColumn(_mapping, "origin_style", System.Data.DbType.String, 4000);
            entityType.Property(e => e.Option).HasColumn(_mapping, "option_style", System.Data.DbType.String, -1);
            #endregion

            // Id is the key and is never generated by the database, so it must be set before
            // insert.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_label");
        }
    }
}
