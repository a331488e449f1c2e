/*
 * Maps DataSpecTreeRelationEntity to tb_sys_dataspec_tree_relation for Entity Framework Core. Each
 * row records a left table and a right table, each by id, name and alias, under an owner_id. The
 * join condition is stored three ways: condition text, raw condition text and a binary syntax
 * tree. ConditionObject has no column because it is left out of the model. Operator is the only
 * AnsiString column here and is given a size of 2. Column types come from the IDbTypeMapping
 * passed to the constructor.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 报表配置树的主外键关联关系实体配置类
    /// </summary>
    public class DataSpecTreeRelationEntityConfig : IEntityTypeConfiguration<DataSpecTreeRelationEntity>
    {
        /// <summary>
        /// 建构
        /// </summary>
        /// <param name="mapping">数据类型映射</param>
        public DataSpecTreeRelationEntityConfig(IDbTypeMapping mapping)
        {
            // Stored without checks; Configure relies on it for each HasColumn call.
            _mapping = mapping;
        }

        /// <summary>
        /// 实体类型构建器
        /// </summary>
        /// <param name="entityType"></param>
        public virtual void Configure(EntityTypeBuilder<DataSpecTreeRelationEntity> entityType)
        {
            // 编号
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // 所属(树)编号
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 左表编号
            entityType.Property(e => e.LeftTableId)
                .HasColumn(_mapping, "left_table_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 左表名称
            entityType.Property(e => e.LeftTableName)
                .HasColumn(_mapping, "left_table_name", DbType.String, 64, 0);

            // 左表别名
            entityType.Property(e => e.LeftNativeName)
                .HasColumn(_mapping, "left_table_native_name", DbType.String, 64, 0);

            // 操作符
            entityType.Property(e => e.Operator)
                .HasColumn(_mapping, "operator", DbType.AnsiString, 2, 0);

            // 右表编号
            entityType.Property(e => e.RightTableId)
                .HasColumn(_mapping, "right_table_id", DbType.Int32, 0, 0)
                .IsRequired();

            // 右表名称
            entityType.Property(e => e.RightTableName)
                .HasColumn(_mapping, "right_table_name", DbType.String, 64, 0);

            // 右表别名
            entityType.Property(e => e.RightNativeName)
                .HasColumn(_mapping, "right_table_native_name", DbType.String, 64, 0);

            // 连接条件表达式
            entityType.Property(e => e.Condition)
                .HasColumn(_mapping, "condition", DbType.String, 4000, 0);

            // 原始连接条件
            entityType.Property(e => e.RawCondition)
                .HasColumn(_mapping, "raw_condition", DbType.String, 4000, 0);

            // 连接条件表达式语法树
            entityType.Property(e => e.AstCondition)
                .HasColumn(_mapping, "ast_condition", DbType.Binary, 8000, 0);

            // 忽略属性
            entityType.Ignore(e => e.ConditionObject);

            // 定义表
            entityType.HasKey(e => e.Id);
            // The key is application-assigned: EF Core sends whatever Id the entity holds, so two
            // new relation rows both left at 0 would collide on the key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            // Ties the entity to its own table; nothing here declares a foreign key from owner_id
            // to the tree table.
            entityType.ToTable("tb_sys_dataspec_tree_relation");
        }

        /// <summary>
        /// Protected readonly so an overriding Configure in a subclass can reuse the same type
        /// mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
    }
}
