/*
 * Maps DataSpecComboNodeEntity, a single list item with its text, owner, sequence and active flag,
 * onto tb_sys_dataspec_combo_node. No relationship is declared; the link to an owner is only the
 * plain owner_id integer column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
   /* 模型: DataSpecComboNodeEntity */
   public class DataSpecComboNodeEntityConfig : IEntityTypeConfiguration<DataSpecComboNodeEntity>
   {
       /// <summary>
       /// Mapping shared with every HasColumn call below; protected so a subclass can reuse it.
       /// </summary>
       protected readonly IDbTypeMapping _mapping;

       public DataSpecComboNodeEntityConfig(IDbTypeMapping mapping)
       {
           _mapping = mapping;
       }

       /// <summary>
       /// Unlike the combo entity, Owner is a stored, required column here, and Seq is required as
       /// well, so each node needs both set before it is saved.
       /// </summary>
       public virtual void Configure(EntityTypeBuilder<DataSpecComboNodeEntity> entityType)
       {
            /* 主键 */
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            /* 清单项目 */
            entityType.Property(e => e.Item).HasColumn(_mapping, "item", System.Data.DbType.String, 64);
            /* 所有者 */
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            /* 顺序 */
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", System.Data.DbType.Int32).IsRequired();
            /* 是否有效 */
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", System.Data.DbType.Boolean).IsRequired();

            /* 主键 */
            entityType.HasKey(e => e.Id);
            // Ids are never generated, so callers must assign each node a unique Id before insert.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            /* 表名称 */
            entityType.ToTable("tb_sys_dataspec_combo_node");
       }
   }
}
