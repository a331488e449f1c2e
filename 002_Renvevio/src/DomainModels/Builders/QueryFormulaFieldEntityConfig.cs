/*
 * Maps QueryFormulaFieldEntity onto tb_sys_query_formula_field for Entity Framework Core. Each
 * HasColumn call uses the injected IDbTypeMapping to set the column name, DbType and size. The
 * numeric keys, operator, type, lock flag, sort order and sequence are required, the expressions
 * and field name are length-limited text, and FieldNativeName is left out of the model.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Used for configuring EF.
    /// </summary>
    public class QueryFormulaFieldEntityConfig
        : IEntityTypeConfiguration<QueryFormulaFieldEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public QueryFormulaFieldEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QueryFormulaFieldEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            // owner_id is the same column name QueryFormulaEntityConfig uses for
            // QueryFormulaEntity.Owner, yet no relationship between the two tables is configured
            // here.
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            // Expression and RawExpression each get a 4000-character Unicode column. With the
            // binary ast_expression below, the row holds three expression columns.
            entityType.Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000);
            entityType.Property(e => e.RawExpression)
                .HasColumn(_mapping, "raw_expression", DbType.String, 4000);
            entityType.Property(e => e.Operator)
                .HasColumn(_mapping, "operator", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.FieldId)
                .HasColumn(_mapping, "field_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.FieldName)
                .HasColumn(_mapping, "field_name", DbType.String, 64);
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "field_type", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Lock)
                .HasColumn(_mapping, "is_lock", DbType.Boolean)
                .IsRequired();
            // OrderBy is stored as sort_order. Seq is a separate required column.
            entityType.Property(e => e.OrderBy)
                .HasColumn(_mapping, "sort_order", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.AstExpression)
                .HasColumn(_mapping, "ast_expression", DbType.Binary, 8000);
            // FieldNativeName is ignored, so it is never read from or written to the table.
            entityType.Ignore(e => e.FieldNativeName);

            entityType.HasKey(e => e.Id);
            // Never generated: the Id on the entity when it is added is inserted unchanged.
            entityType.Property(e => e.Id)
                .ValueGeneratedNever();
            entityType.ToTable("tb_sys_query_formula_field");
        }
    }
}
