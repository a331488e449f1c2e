/*
 * Maps ViewFieldEntity onto tb_sys_view_field with ten columns registered through the injected
 * IDbTypeMapping. Id, Owner, Seq and base type are required, and the expression is stored as
 * expression and raw_expression strings plus ast_expression binary. A field name, a sort order and
 * a field id complete the columns. Column and RowState are left out of the model, and Id is
 * assigned by the application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewFieldEntityConfig : IEntityTypeConfiguration<ViewFieldEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ViewFieldEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewFieldEntity> entityType)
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

            entityType
                .Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000, 0);

            entityType
                .Property(e => e.RawExpression)
                .HasColumn(_mapping, "raw_expression", DbType.String, 4000, 0);

            entityType
                .Property(e => e.AstExpression)
                .HasColumn(_mapping, "ast_expression", DbType.Binary, 8000, 0);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "field_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired(true);

            // SortOrder and FieldId have no IsRequired call, so whether their columns accept null
            // depends on the property types, unlike the combine field's sort_order, which is
            // explicitly optional.
            entityType
                .Property(e => e.SortOrder)
                .HasColumn(_mapping, "sort_order", DbType.Int32, 0, 0);

            entityType
                .Property(e => e.FieldId)
                .HasColumn(_mapping, "field_id", DbType.Int32, 0, 0);

            // Ignore Fields
            entityType.Ignore(e => e.Column);
            // Keeping Column and RowState out of the model stops EF from expecting matching
            // columns in tb_sys_view_field.
            entityType.Ignore(e => e.RowState);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // Same key rule as the other view tables: Id is never generated and must be set before
            // insert.
            entityType
                .Property(e => e.Id)
                .ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_view_field");
        }
    }
}
