/*
 * Maps the strategy chart source relation entity onto table tb_sys_strategy_chart_source_relation
 * for Entity Framework Core. Each mapped property gets a column name, a DbType and, for text and
 * binary columns, a maximum length through HasColumn, which is given the injected IDbTypeMapping.
 * Configure runs when the model is built.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class StrategyChartSourceRelationEntityConfig : IEntityTypeConfiguration<StrategyChartSourceRelationEntity>
    {
        /// <summary>
        /// Passed to every HasColumn call. It is protected so that a subclass overriding the
        /// virtual Configure can reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public StrategyChartSourceRelationEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<StrategyChartSourceRelationEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.LeftTableId).HasColumn(_mapping, "left_table_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.LeftTableName).HasColumn(_mapping, "left_table_name", System.Data.DbType.String, 64);
            entityType.Property(e => e.LeftNativeName).HasColumn(_mapping, "left_table_native_name", System.Data.DbType.String, 64);
            // The operator is stored as ANSI text of at most two characters.
            entityType.Property(e => e.Operator).HasColumn(_mapping, "operator", System.Data.DbType.AnsiString, 2);
            entityType.Property(e => e.RightTableId).HasColumn(_mapping, "right_table_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.RightTableName).HasColumn(_mapping, "right_table_name", System.Data.DbType.String, 64);
            entityType.Property(e => e.RightNativeName).HasColumn(_mapping, "right_table_native_name", System.Data.DbType.String, 64);
            entityType.Property(e => e.Condition).HasColumn(_mapping, "condition", System.Data.DbType.String, 4000);
            entityType.Property(e => e.RawCondition).HasColumn(_mapping, "raw_condition", System.Data.DbType.String, 4000);
            entityType.Property(e => e.AstCondition).HasColumn(_mapping, "ast_condition", System.Data.DbType.Binary, 8000);
            // ConditionObject is excluded from the table and never persisted.
            entityType.Ignore(e => e.ConditionObject);

            entityType.HasKey(e => e.Id);
            // The database never generates the key, so callers must assign a unique Id before
            // saving.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_strategy_chart_source_relation");
        }
    }
}
