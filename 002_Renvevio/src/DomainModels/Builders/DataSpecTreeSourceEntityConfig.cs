/*
 * Maps DataSpecTreeSourceEntity to tb_sys_dataspec_tree_source in Entity Framework Core. Each row
 * names one table by table_id, table_name and native_name alias, under an owner_id. Configure
 * passes the IDbTypeMapping from the constructor to HasColumn for every property.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 报表配置树的数据源实体配置类
    /// </summary>
    public class DataSpecTreeSourceEntityConfig : IEntityTypeConfiguration<DataSpecTreeSourceEntity>
    {
        /// <summary>
        /// 建构
        /// </summary>
        /// <param name="mapping">数据类型映射</param>
        public DataSpecTreeSourceEntityConfig(IDbTypeMapping mapping)
        {
            // Kept as given; every column mapping in Configure uses it.
            _mapping = mapping;
        }

        /// <summary>
        /// 实体类型构建器
        /// </summary>
        /// <param name="entityType"></param>
        public virtual void Configure(EntityTypeBuilder<DataSpecTreeSourceEntity> entityType)
        {
            // 编号
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // 所属(树)编号
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 表编号
            entityType.Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 表名称
            entityType.Property(e => e.TableName)
                .HasColumn(_mapping, "table_name", DbType.String, 64, 0);

            // 表别名
            entityType.Property(e => e.NativeName)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            // 定义表
            entityType.HasKey(e => e.Id);
            // Id is supplied by the application rather than the database, so a new source row
            // needs a unique Id set before it is saved.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_dataspec_tree_source");
        }

        /// <summary>
        /// Protected so subclasses overriding Configure share the mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
    }
}
