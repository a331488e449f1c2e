/*
 * Maps ControlSourceRelationEntity onto tb_sys_control_relation for EF Core. Each row pairs a left
 * and a right table, each given by id, name and native name, with an operator. It also holds a
 * condition kept in three columns: condition, raw_condition and the binary ast_condition. Columns
 * are declared through HasColumn with the injected IDbTypeMapping, and the key is assigned by the
 * caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ControlSourceRelationEntityConfig : IEntityTypeConfiguration<ControlSourceRelationEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ControlSourceRelationEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ControlSourceRelationEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            // Both table ids are required, while the name columns beside them follow EF Core's
            // nullability convention.
            entityType.Property(e => e.LeftTableId)
                .HasColumn(_mapping, "left_table_id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.LeftTableName)
                .HasColumn(_mapping, "left_table_name", System.Data.DbType.String, 64, 0);
            entityType.Property(e => e.LeftNativeName)
                .HasColumn(_mapping, "left_table_native_name", System.Data.DbType.String, 64, 0);
            // Operator is the only AnsiString column here, and its first numeric argument is 2.
            entityType.Property(e => e.Operator)
                .HasColumn(_mapping, "operator", System.Data.DbType.AnsiString, 2, 0);
            entityType.Property(e => e.RightTableId)
                .HasColumn(_mapping, "right_table_id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.RightTableName)
                .HasColumn(_mapping, "right_table_name", System.Data.DbType.String, 64, 0);
            entityType.Property(e => e.RightNativeName)
                .HasColumn(_mapping, "right_table_native_name", System.Data.DbType.String, 64, 0);
            entityType.Property(e => e.Condition)
                .HasColumn(_mapping, "condition", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.RawCondition)
                .HasColumn(_mapping, "raw_condition", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.AstCondition)
                .HasColumn(_mapping, "ast_condition", System.Data.DbType.Binary, 8000, 0);

            // ConditionObject gets no column, so EF Core never reads or writes it.
            entityType.Ignore(e => e.ConditionObject);

            // With ValueGeneratedNever the key is never produced by the database, so each
            // relation's Id must be set before it is saved.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_control_relation");
        }
    }
}
