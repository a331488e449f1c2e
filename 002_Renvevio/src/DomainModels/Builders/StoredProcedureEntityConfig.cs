/*
 * Maps stored procedure definitions onto tb_sys_stored_procedure, with column types resolved
 * through the injected IDbTypeMapping. Each row belongs to an owner stored in table_id and has a
 * timing value, optional workflow and activity links, and a sort sequence. It also has flags for
 * async execution, active state and workflow use. Several display and child-collection properties
 * are kept out of the table, and Id is supplied by the caller.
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
    public class StoredProcedureEntityConfig : IEntityTypeConfiguration<StoredProcedureEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public StoredProcedureEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<StoredProcedureEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            // The Owner property is stored in a column named table_id, not owner_id as in the
            // other tables.
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "table_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "procedure_name", DbType.String, 64);
            entityType.Property(e => e.Alias)
                .HasColumn(_mapping, "alias_name", DbType.String, 64);
            entityType.Property(e => e.Timing)
                .HasColumn(_mapping, "timing", DbType.Int32)
                .IsRequired();
            // WorkFlowId is nullable, so a procedure does not have to be linked to a workflow.
            entityType.Property(e => e.WorkFlowId)
                .HasColumn(_mapping, "workflow_id", DbType.Int32)
                .IsRequired(false);
            // ActivityId is stored as ANSI text of up to 4000 characters. ActivityName has the
            // same limit but uses the String type.
            entityType.Property(e => e.ActivityId)
                .HasColumn(_mapping, "activity_id", DbType.AnsiString, 4000);
            entityType.Property(e => e.ActivityName)
                .HasColumn(_mapping, "activity_name", DbType.String, 4000);
            entityType.Property(e => e.Async)
                .HasColumn(_mapping, "is_async", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.ApplyWorkFlow)
                .HasColumn(_mapping, "is_in_workflow", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.FormulaType)
                .HasColumn(_mapping, "formula_type", DbType.String, 16);
            entityType.Property(e => e.InputParam)
                .HasColumn(_mapping, "input_param", DbType.String, 4000);
            //------ ignore -------
            entityType.Ignore(e => e.TimingName);
            // Like TimingName above, these properties are not mapped. EF Core neither saves nor
            // loads them, so queries do not fill them.
            entityType.Ignore(e => e.WorkFlowName);
            entityType.Ignore(e => e.Activities);
            entityType.Ignore(e => e.StoredProcedureParams);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_stored_procedure");
        }
    }
}
