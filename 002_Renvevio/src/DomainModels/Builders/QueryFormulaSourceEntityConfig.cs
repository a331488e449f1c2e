/*
 * Maps the formula data source entity onto table tb_sys_query_formula_source for Entity Framework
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
    /// 公式组件模型关联数据源 QueryFormulaSourceEntity 实体配置扩展
    /// </summary>
    public class QueryFormulaSourceEntityConfig : IEntityTypeConfiguration<QueryFormulaSourceEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public QueryFormulaSourceEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QueryFormulaSourceEntity> entityType)
        {
            PropertyBuilder po = entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.TableId).HasColumn(_mapping, "table_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.TableName).HasColumn(_mapping, "table_name", DbType.String, 64);
            po = entityType.Property(e => e.NativeName).HasColumn(_mapping, "native_name", DbType.String, 64);

            // Only the binding's identifier is stored, as text of up to 40 characters; the
            // InputBinding object itself is ignored below and is not persisted.
            po = entityType.Property(e => e.InputBindingId).HasColumn(_mapping, "input_binding", DbType.String, 40);


            entityType.Ignore(e => e.InputBinding);

            entityType.HasKey(e => e.Id);
            // Id is never generated by EF Core, so callers must assign a unique Id before insert.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_query_formula_source");
        }
    }
}
