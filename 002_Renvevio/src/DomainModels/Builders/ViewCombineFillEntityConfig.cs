/*
 * Maps ViewCombineFillEntity onto tb_sys_combine_view_output with ten columns, each typed through
 * the injected IDbTypeMapping. Each row holds its expression in three columns: expression and
 * raw_expression as strings and ast_expression as binary. RowState is left out of the model, and
 * rows are keyed on an Id that the application assigns. The table name is not derived from the
 * class name, so this entity reads from and writes to the output table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewCombineFillEntityConfig : IEntityTypeConfiguration<ViewCombineFillEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ViewCombineFillEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewCombineFillEntity> entityType)
        {
            // Build column mappings
            entityType
                .Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            // TableId and FieldId are required Int32 columns, but no foreign-key relationship is
            // declared for them here, so EF treats them as plain values.
            entityType
                .Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.FieldId)
                .HasColumn(_mapping, "field_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "field_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000, 0);

            entityType
                .Property(e => e.RawExpression)
                .HasColumn(_mapping, "raw_expression", DbType.String, 4000, 0);

            // The binary AST column is given 8000 where the two string expression columns are
            // given 4000.
            entityType
                .Property(e => e.AstExpression)
                .HasColumn(_mapping, "ast_expression", DbType.Binary, 8000, 0);

            //// Ignore Fields
            entityType.Ignore(e => e.RowState);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // With generation turned off, an entity whose Id is left at its default is inserted
            // with that default as its key, and a second such insert collides with the first.
            entityType
                .Property(e => e.Id)
                .ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_combine_view_output");
        }
    }
}
