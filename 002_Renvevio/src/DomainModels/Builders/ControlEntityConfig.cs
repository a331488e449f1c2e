/*
 * Maps ControlEntity onto the tb_sys_control table for EF Core. Configure binds each stored
 * property to a named column and a DbType through the HasColumn extension and the injected
 * IDbTypeMapping, and marks the required properties. It also excludes five members from the model
 * and makes Id a primary key that the caller assigns. EF Core runs Configure while it builds the
 * model, so each column name here must match the real table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ControlEntityConfig : IEntityTypeConfiguration<ControlEntity>
    {
        /// <summary>
        /// Protected so that a subclass overriding Configure can map further columns with the same
        /// mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public ControlEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        /// <summary>
        /// Virtual, so a derived config can call base.Configure and then adjust the mapping. A
        /// property with no IsRequired call keeps EF Core's convention and is nullable only if its
        /// CLR type allows null. The first number passed to HasColumn varies by column (64, 128,
        /// 1000, 4000, 8000), while the second is 0 throughout.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<ControlEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "control_name", System.Data.DbType.String, 64, 0);
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", System.Data.DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.ApplyWorkFlow)
                .HasColumn(_mapping, "is_in_workflow", System.Data.DbType.Boolean, 0, 0).IsRequired(true);
            // WorkFlowId is explicitly optional. Nothing in this mapping ties it to the
            // is_in_workflow flag.
            entityType.Property(e => e.WorkFlowId)
                .HasColumn(_mapping, "workflow_id", System.Data.DbType.Int32, 0, 0).IsRequired(false);
            entityType.Property(e => e.ActivityIdList)
               .HasColumn(_mapping, "activity_id", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.ActivityNameList)
               .HasColumn(_mapping, "activity_name", System.Data.DbType.String, 4000, 0);

            entityType.Property(e => e.Filter)
                .HasColumn(_mapping, "filter", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.Message)
               .HasColumn(_mapping, "fail_message", System.Data.DbType.String, 128, 0);
            entityType.Property(e => e.ApplyTime)
               .HasColumn(_mapping, "apply_time", System.Data.DbType.Int32, 0, 0);
            entityType.Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", System.Data.DbType.Binary, 8000, 0);
            entityType.Property(e => e.AstQuery)
               .HasColumn(_mapping, "ast_query", System.Data.DbType.Binary, 8000, 0);

            entityType.Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000, 0);
            entityType.Property(e => e.OperateFields)
                .HasColumn(_mapping, "operate_field", System.Data.DbType.String, 1000, 0);
            entityType.Property(e => e.Operation)
               .HasColumn(_mapping, "operation", System.Data.DbType.Int32, 0, 0);

            // EF Core creates no column for these members and neither loads nor saves them, so
            // after a query they hold only what the entity itself gives them.
            entityType.Ignore(e => e.WorkFlowName);
            entityType.Ignore(e => e.Activities);
            entityType.Ignore(e => e.Sources);
            entityType.Ignore(e => e.Relations);
            entityType.Ignore(e => e.OperateField);

            // ValueGeneratedNever overrides EF Core's convention of treating a single integer key
            // as database-generated. Every Id must therefore be set before SaveChanges, and two
            // new entities with the same Id conflict in the change tracker.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_control");
        }
    }
}
