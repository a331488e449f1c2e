/*
 * Maps DataSpecTreeEntity onto the tb_sys_dataspec_tree table for Entity Framework Core. The
 * constructor keeps an IDbTypeMapping. Configure passes that mapping to HasColumn for each stored
 * property, together with a column name, a DbType and two size figures. It then drops the members
 * that have no column and sets the key and table name. Every HasColumn call reads _mapping, so an
 * instance must be built with its mapping before Configure runs.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 报表配置树实体配置类
    /// </summary>
    public class DataSpecTreeEntityConfig : IEntityTypeConfiguration<DataSpecTreeEntity>
    {
        /// <summary>
        /// 建构
        /// </summary>
        /// <param name="mapping">数据类型映射</param>
        public DataSpecTreeEntityConfig(IDbTypeMapping mapping)
        {
            // Stored as given, with no null check; every HasColumn call in Configure reads it.
            _mapping = mapping;
        }

        /// <summary>
        /// 实体类型构建器
        /// </summary>
        /// <param name="entityType"></param>
        public virtual void Configure(EntityTypeBuilder<DataSpecTreeEntity> entityType)
        {
            // 编号
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            // 配置类型
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired();

            // 名称
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            // 子类型
            entityType.Property(e => e.SubType)
                .HasColumn(_mapping, "sub_type", DbType.Int32, 0, 0)
                .IsRequired();

            // 中转（是否参与关系计算）
            entityType.Property(e => e.MidEnable)
                .HasColumn(_mapping, "midenable", DbType.Boolean, 0, 0)
                .IsRequired();

            // 是否去重
            entityType.Property(e => e.Distinct)
                .HasColumn(_mapping, "is_distinct", DbType.Boolean, 0, 0)
                .IsRequired();

            // 状态
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean, 0, 0)
                .IsRequired();

            // 原始过滤表达式
            entityType.Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", DbType.String, 4000, 0);

            // 过滤表达式
            entityType.Property(e => e.Filter)
                .HasColumn(_mapping, "filter", DbType.String, 4000, 0);

            // 创建人编号
            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", DbType.Int32, 0, 0)
                .IsRequired();

            // 创建时间
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0)
                .IsRequired(false);

            // 过滤表达式语法树
            entityType.Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", DbType.Binary, 8000, 0);

            // 查询AST
            entityType.Property(e => e.AstQuery)
                .HasColumn(_mapping, "ast_query", DbType.Binary, 8000, 0);

            // 输出一级但非末级的字段有值
            entityType.Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", DbType.String, 1000, 0);

            //忽略导航属性
            entityType.Ignore(e => e.Owner);
            // Together with Owner, these members are excluded from the EF Core model, so none of
            // their values are read from or written to tb_sys_dataspec_tree.
            entityType.Ignore(e => e.Creator);
            entityType.Ignore(e => e.Columns);
            entityType.Ignore(e => e.Sources);
            entityType.Ignore(e => e.Relations);
            // SpecId is excluded as well, so this table has no owning column at all, whereas the
            // field, relation and source configurations each map an int Owner to owner_id. No
            // relationship between these entities is declared here.
            entityType.Ignore(e => e.SpecId);

            // 定义表
            entityType.HasKey(e => e.Id);
            // By EF Core convention an int key is treated as store-generated; turning that off
            // means Id must be assigned before insert. A new row left at the default Id of 0 would
            // clash with any other row holding 0.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_dataspec_tree");
        }

        /// <summary>
        /// Protected so that a subclass overriding the virtual Configure can map further columns
        /// with the same type mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
    }
}
