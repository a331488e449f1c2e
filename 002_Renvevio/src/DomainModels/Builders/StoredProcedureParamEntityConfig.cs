/*
 * Maps stored procedure parameters onto tb_sys_stored_procedure_param, with column types resolved
 * through the injected IDbTypeMapping. Each row is tied to its owner through owner_id and ordered
 * by sort_order. Id is supplied by the caller rather than generated.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class StoredProcedureParamEntityConfig : IEntityTypeConfiguration<StoredProcedureParamEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public StoredProcedureParamEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<StoredProcedureParamEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "param_name", DbType.String, 64);
            // Type and Length are both kept as strings, with Length limited to 16 characters. As a
            // result, no numeric range is enforced at the column level.
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "param_type", DbType.String, 64);
            entityType.Property(e => e.Length)
                .HasColumn(_mapping, "param_length", DbType.String, 16);
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "sort_order", DbType.Int32)
                .IsRequired();
            // Expression and RawExpression are separate optional columns of up to 4000 characters
            // each.
            entityType.Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000);
            entityType.Property(e => e.RawExpression)
                .HasColumn(_mapping, "raw_expression", DbType.String, 4000);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // This explicit setting overrides the convention that generates int keys on add.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_stored_procedure_param");
        }
    }
}
