/*
 * Maps the query formula relation entity onto table tb_sys_query_formula_relation for Entity
 * Framework Core, giving each stored property a column name, a DbType and, for text and binary, a
 * length. The constructor keeps the injected type mapping, and Configure hands it to every
 * HasColumn call while EF Core builds the model.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// 自定义实体表 QueryFormulaRelationEntity 实体配置扩展
    /// </summary>
    public class QueryFormulaRelationEntityConfig : IEntityTypeConfiguration<QueryFormulaRelationEntity>
    {
        /// <summary>
        /// Protected, so a subclass that overrides the virtual Configure can map further columns
        /// through the same mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
        public QueryFormulaRelationEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QueryFormulaRelationEntity> entityType)
        {
            PropertyBuilder po = entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.LeftTableId).HasColumn(_mapping, "left_table_id", DbType.Int32);
            po.IsRequired();

            // These name columns are capped at 64 characters and are not marked required, so they
            // follow EF Core's default nullability.
            po = entityType.Property(e => e.LeftTableName).HasColumn(_mapping, "left_table_name", DbType.String, 64);
            po = entityType.Property(e => e.LeftNativeName).HasColumn(_mapping, "left_table_native_name", DbType.String, 64);

            // Non-Unicode and two characters wide, so a longer operator text does not fit the
            // column.
            po = entityType.Property(e => e.Operator).HasColumn(_mapping, "operator", DbType.AnsiString, 2);

            po = entityType.Property(e => e.RightTableId).HasColumn(_mapping, "right_table_id", DbType.Int32);
            po.IsRequired();

            po = entityType.Property(e => e.RightTableName).HasColumn(_mapping, "right_table_name", DbType.String, 64);
            po = entityType.Property(e => e.RightNativeName).HasColumn(_mapping, "right_table_native_name", DbType.String, 64);

            po = entityType.Property(e => e.Condition).HasColumn(_mapping, "condition", DbType.String, 4000);
            po = entityType.Property(e => e.RawCondition).HasColumn(_mapping, "raw_condition", DbType.String, 4000);
            po = entityType.Property(e => e.AstCondition).HasColumn(_mapping, "ast_condition", DbType.Binary, 8000);


            // Kept out of the model, so ConditionObject is never loaded from or saved to the
            // table.
            entityType.Ignore(e => e.ConditionObject);

            entityType.HasKey(e => e.Id);
            // EF Core generates no key value, so each entity needs a unique Id set before it is
            // added.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_query_formula_relation");
        }
    }
}
