/*
 * Maps DataSpecComboEntity onto the table tb_sys_dataspec_combo for EF Core. Configure passes each
 * stored property to HasColumn with the injected IDbTypeMapping, a column name, a DbType and, for
 * strings and binaries, a length, then marks it required or optional. It uses Ignore to exclude
 * the in-memory properties: owner, creator, node list, resolved table and field objects, and spec
 * id. It also declares Id as a key that is never generated. Configure runs when this configuration
 * is applied to a model builder, so the constructor must have stored the mapping before then.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
   /* 模型: DataSpecComboEntity */
   public class DataSpecComboEntityConfig : IEntityTypeConfiguration<DataSpecComboEntity>
   {
       /// <summary>
       /// Passed into every HasColumn call; it is protected so a subclass that overrides Configure
       /// can reuse the same mapping.
       /// </summary>
       protected readonly IDbTypeMapping _mapping;

       /// <summary>
       /// Stores the mapping as given, with no null check, so whatever is passed here is what every
       /// column setup later receives.
       /// </summary>
       public DataSpecComboEntityConfig(IDbTypeMapping mapping)
       {
           _mapping = mapping;
       }

       /// <summary>
       /// Virtual so a derived configuration can replace or extend the mapping. Nullable ints such
       /// as TableId, ValueFieldId and SortFieldId and CreateDate are marked optional, while flags
       /// like Distinct, Sort, Manual, State and Search are required. Names take 64 characters,
       /// ReferenceFields 1000, the filter texts 4000 and the pre-parsed AstFilter and AstQuery
       /// binaries 8000. The Ignore calls keep the resolved table, field and node objects out of
       /// the table, so any code that loads this entity must fill them separately.
       /// </summary>
       public virtual void Configure(EntityTypeBuilder<DataSpecComboEntity> entityType)
       {
            /* 主键 */
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            /* 资料类型:0:内部,1:自定义,2-自定义树,3:联合,4:休假,5-物件树 */
            entityType.Property(e => e.Type).HasColumn(_mapping, "base_type", System.Data.DbType.Int32).IsRequired();
            /* 资料名称 */
            entityType.Property(e => e.Name).HasColumn(_mapping, "combo_name", System.Data.DbType.String, 64);
            /* 数据来源，0-表,1-清单 */
            entityType.Property(e => e.SourceType).HasColumn(_mapping, "source_type", System.Data.DbType.Int32).IsRequired();
            /* 是否唯一值, 一般用于一对多联合表，例如多个SMS订单对应同一个PE */
            entityType.Property(e => e.Distinct).HasColumn(_mapping, "is_distinct", System.Data.DbType.Boolean).IsRequired();
            /* 是否需要排序 */
            entityType.Property(e => e.Sort).HasColumn(_mapping, "is_sort", System.Data.DbType.Boolean).IsRequired();
            /* 是否手动 */
            entityType.Property(e => e.Manual).HasColumn(_mapping, "is_manual", System.Data.DbType.Boolean).IsRequired();
            /* 物件ID */
            entityType.Property(e => e.TableId).HasColumn(_mapping, "table_id", System.Data.DbType.Int32).IsRequired(false);
            /* 物件名称 */
            entityType.Property(e => e.TableName).HasColumn(_mapping, "table_name", System.Data.DbType.String, 64);
            /* 字段ID */
            entityType.Property(e => e.ValueFieldId).HasColumn(_mapping, "field_id", System.Data.DbType.Int32).IsRequired(false);
            /* 字段名称 */
            entityType.Property(e => e.ValueFieldName).HasColumn(_mapping, "field_name", System.Data.DbType.String, 64);
            /* 排序字段ID */
            entityType.Property(e => e.SortFieldId).HasColumn(_mapping, "sort_field_id", System.Data.DbType.Int32).IsRequired(false);
            /* 排序字段名称 */
            entityType.Property(e => e.SortFieldName).HasColumn(_mapping, "sort_field_name", System.Data.DbType.String, 64);
            /* 排序方向 0-ASC 1-DESC */
            entityType.Property(e => e.SortOrder).HasColumn(_mapping, "sort_order", System.Data.DbType.Int32).IsRequired();
            /* 是否有效 */
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", System.Data.DbType.Boolean).IsRequired();
            /* 是否显示搜寻框 */
            entityType.Property(e => e.Search).HasColumn(_mapping, "is_search", System.Data.DbType.Boolean).IsRequired();
            /* 建立人 */
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", System.Data.DbType.Int32).IsRequired();
            /* 建立日期 */
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", System.Data.DbType.DateTime).IsRequired(false);
            /* 过滤条件 */
            entityType.Property(e => e.Filter).HasColumn(_mapping, "filter", System.Data.DbType.String, 4000);
            /* 原始过滤条件 */
            entityType.Property(e => e.RawFilter).HasColumn(_mapping, "raw_filter", System.Data.DbType.String, 4000);
            /* 预分析过滤表达式 */
            entityType.Property(e => e.AstFilter).HasColumn(_mapping, "ast_filter", System.Data.DbType.Binary, 8000);
            /* 预分析查询表达式 */
            entityType.Property(e => e.AstQuery).HasColumn(_mapping, "ast_query", System.Data.DbType.Binary, 8000);
            /* 引用字段 */
            entityType.Property(e => e.ReferenceFields).HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000);
            /* 所有者 */
            entityType.Ignore(e => e.Owner);
            /* 建立者 */
            entityType.Ignore(e => e.Creator);
            /* 清单集合 */
            entityType.Ignore(e => e.ComboNode);
            /* 数据表 */
            entityType.Ignore(e => e.NativeTable);
            /* 数据表字段 */
            entityType.Ignore(e => e.NativeValueField);
            /* 排序数据表字段 */
            entityType.Ignore(e => e.NativeSortField);
            /* 资料规范ID */
            entityType.Ignore(e => e.SpecId);

            /* 主键 */
            entityType.HasKey(e => e.Id);
            // Id is never generated by the database, so each new combo must get its Id assigned
            // before it is inserted, and a repeated Id breaks the primary key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            /* 表名称 */
            entityType.ToTable("tb_sys_dataspec_combo");
       }
   }
}
