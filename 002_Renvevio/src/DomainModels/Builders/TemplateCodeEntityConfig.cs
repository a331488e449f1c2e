/*
 * Maps the template code entity onto table tb_sys_template_code for Entity Framework Core, passing
 * the injected type mapping to each HasColumn call along with a column name, a DbType and, for
 * text, a length. Configure is virtual, so a subclass can extend this mapping.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 创建表格生成计算脚本表 TemplateCodeEntity 实体配置扩展
    /// </summary>
    public class TemplateCodeEntityConfig : IEntityTypeConfiguration<TemplateCodeEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public TemplateCodeEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<TemplateCodeEntity> entityType)
        {
            PropertyBuilder po = entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32);
            po.IsRequired();

            // State is stored in the boolean column is_active and cannot be null.
            po = entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean);
            po.IsRequired();

            // Name is stored in the native_name column; both text columns here are required and
            // capped at 64 characters.
            po = entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64).IsRequired();
            po = entityType.Property(e => e.Type).HasColumn(_mapping, "code_type", DbType.String, 64).IsRequired();

            po = entityType.Property(e => e.Function).HasColumn(_mapping, "func_type", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.TemplateId).HasColumn(_mapping, "template", DbType.Int32);
            po.IsRequired();

            // TargetMode is the one integer column here not marked required, so it follows EF
            // Core's default nullability for its property type.
            po = entityType.Property(e => e.TargetMode).HasColumn(_mapping, "target_mode", DbType.Int32);

            po = entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32);
            po.IsRequired();


            entityType.Ignore(e => e.TemplateName);
            // TemplateName and Nodes are excluded from the model, so neither is loaded or saved
            // with this table.
            entityType.Ignore(e => e.Nodes);

            entityType.HasKey(e => e.Id);
            // The caller supplies Id, since EF Core generates none for this key.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_code");
        }
    }
}
