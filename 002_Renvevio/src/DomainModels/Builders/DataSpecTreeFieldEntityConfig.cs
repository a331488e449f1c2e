/*
 * Maps DataSpecTreeFieldEntity rows to tb_sys_dataspec_tree_field in Entity Framework Core. Each
 * row has an owner_id taken from the int Owner property, plus sort_order, seq, the parent, child
 * and show flags, and expression text in raw, plain and binary syntax-tree forms. Configure sends
 * every property through HasColumn with the stored IDbTypeMapping. It ignores no member, and
 * field_level is the only int column declared optional. Option is given -1 as its size, where the
 * other strings get fixed figures.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 报表配置树的字段实体配置类
    /// </summary>
    public class DataSpecTreeFieldEntityConfig : IEntityTypeConfiguration<DataSpecTreeFieldEntity>
    {
        /// <summary>
        /// 建构
        /// </summary>
        /// <param name="mapping">数据类型映射</param>
        public DataSpecTreeFieldEntityConfig(IDbTypeMapping mapping)
        {
            // Kept as passed in; Configure hands it to HasColumn for every column.
            _mapping = mapping;
        }

        /// <summary>
        /// 实体类型构建器
        /// </summary>
        /// <param name="entityType"></param>
        public virtual void Configure(EntityTypeBuilder<DataSpecTreeFieldEntity> entityType)
        {
            // 编号
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // 所属(树)编号
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 名称
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "field_name", DbType.String, 64, 0);

            // 表达式
            entityType.Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000, 0);

            // 排序
            entityType.Property(e => e.SortOrder)
                .HasColumn(_mapping, "sort_order", DbType.Int32, 0, 0)
                .IsRequired();

            // 顺序号
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired();

            // 字段层级
            entityType.Property(e => e.Level)
                .HasColumn(_mapping, "field_level", DbType.Int32, 0, 0)
                .IsRequired(false);

            // 是否有父层
            entityType.Property(e => e.Parent)
                .HasColumn(_mapping, "is_parent", DbType.Boolean, 0, 0)
                .IsRequired();

            // 是否有子层
            entityType.Property(e => e.Child)
                .HasColumn(_mapping, "is_child", DbType.Boolean, 0, 0)
                .IsRequired();

            // 是否输出
            entityType.Property(e => e.Show)
                .HasColumn(_mapping, "is_show", DbType.Boolean, 0, 0)
                .IsRequired();

            // 原始表达式
            entityType.Property(e => e.RawExpression)
                .HasColumn(_mapping, "raw_expression", DbType.String, 4000, 0);

            // 表达式语法树
            entityType.Property(e => e.AstExpression)
                .HasColumn(_mapping, "ast_expression", DbType.Binary, 8000, 0);

            // 一级字段是否可汇总选项
            entityType.Property(e => e.Option)
                .HasColumn(_mapping, "field_option", DbType.String, -1, 0);

            // 定义表
            entityType.HasKey(e => e.Id);
            // Id is not generated by the database, so a unique Id has to be set before a field row
            // is added. Without this call, EF Core's convention would expect the store to produce
            // the int key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            // Sets the table this entity reads from and writes to; it is distinct from the tree's
            // own table, and only the owner_id column relates the two.
            entityType.ToTable("tb_sys_dataspec_tree_field");
        }

        /// <summary>
        /// Readonly after construction, and protected for subclasses that override Configure.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
    }
}
