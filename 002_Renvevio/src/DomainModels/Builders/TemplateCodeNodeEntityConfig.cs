/*
 * Maps the template code node entity onto table tb_sys_template_code_node for Entity Framework
 * Core, setting each column's name, DbType and, for text, its length through the injected type
 * mapping.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 创建表格生成计算脚本节点表 TemplateCodeNodeEntity 实体配置扩展
    /// </summary>
    public class TemplateCodeNodeEntityConfig : IEntityTypeConfiguration<TemplateCodeNodeEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public TemplateCodeNodeEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<TemplateCodeNodeEntity> entityType)
        {
            PropertyBuilder po = entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.FromField).HasColumn(_mapping, "from_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.DestField).HasColumn(_mapping, "dest_id", DbType.Int32);
            po.IsRequired();

            // The destination name is the only column here not marked required, and it is capped
            // at 64 characters.
            po = entityType.Property(e => e.DestFieldName).HasColumn(_mapping, "dest_name", DbType.String, 64);

            po = entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32);
            po.IsRequired();


            // RowState is excluded from the model, so it is neither loaded nor saved.
            entityType.Ignore(e => e.RowState);

            entityType.HasKey(e => e.Id);
            // Id values come from the caller, because EF Core generates none for this key.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_code_node");
        }
    }
}
