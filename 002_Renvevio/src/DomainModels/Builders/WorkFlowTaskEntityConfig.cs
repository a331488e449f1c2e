/*
 * Maps the workflow task entity to tb_sys_workflow_task. Configure maps each stored property to a
 * column through HasColumn with the injected mapping and skips the view-only Creator and Handler.
 * It adds non-unique indexes on InstanceId and PrevId and uses a string Id filled by
 * SequentialGuidStringGenerator on add. Unlike the instance mapping, no column here calls
 * IsRequired(), so nullability comes from each property's type except where IsRequired(false) sets
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WorkFlowTaskEntityConfig : IEntityTypeConfiguration<WorkFlowTaskEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WorkFlowTaskEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<WorkFlowTaskEntity> entityType)
        {
            // Id, InstanceId, PrevId and NextId all use 36-character ANSI columns, so these id
            // columns share one width.
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.AnsiString, 36);
            entityType.Property(e => e.Type).HasColumn(_mapping, "task_type", DbType.Int32);
            entityType.Property(e => e.Name).HasColumn(_mapping, "task_name", DbType.String, 64);
            entityType.Property(e => e.InstanceId).HasColumn(_mapping, "instance_id", DbType.AnsiString, 36);
            entityType.Property(e => e.WorkFlowId).HasColumn(_mapping, "workflow_id", DbType.Int32);
            entityType.Property(e => e.ActivityId).HasColumn(_mapping, "activity_id", DbType.Int32);
            entityType.Property(e => e.ActivityType).HasColumn(_mapping, "activity_type", DbType.Int32);
            entityType.Property(e => e.State).HasColumn(_mapping, "status", DbType.Int32);
            // ExecUser is a 4000-character Unicode string column, while the other user columns
            // here are Int32.
            entityType.Property(e => e.ExecUser).HasColumn(_mapping, "executor", DbType.String, 4000);
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32);
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime);
            // IsRequired(false) makes the column nullable; EF Core accepts this only for a
            // property whose type can hold null.
            entityType.Property(e => e.DealDate).HasColumn(_mapping, "deal_date", DbType.DateTime).IsRequired(false);
            entityType.Property(e => e.DealUser).HasColumn(_mapping, "deal_user", DbType.Int32);
            entityType.Property(e => e.SubmitDate).HasColumn(_mapping, "submit_date", DbType.DateTime).IsRequired(false);
            entityType.Property(e => e.TemplateId).HasColumn(_mapping, "template_id", DbType.Int32);
            entityType.Property(e => e.ReportId).HasColumn(_mapping, "report_id", DbType.Int32);
            entityType.Property(e => e.ForkTemplateId).HasColumn(_mapping, "fork_template_id", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.ForkReportId).HasColumn(_mapping, "fork_report_id", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.Note).HasColumn(_mapping, "description", DbType.String, 4000);
            entityType.Property(e => e.PrevId).HasColumn(_mapping, "prev_id", DbType.AnsiString, 36);
            entityType.Property(e => e.NextId).HasColumn(_mapping, "next_id", DbType.AnsiString, 36);
            // The eight flags from here to BackStart map to Boolean columns named with an is_
            // prefix.
            entityType.Property(e => e.Lock).HasColumn(_mapping, "is_lock", DbType.Boolean);
            entityType.Property(e => e.ReDo).HasColumn(_mapping, "is_redo", DbType.Boolean);
            entityType.Property(e => e.Cancel).HasColumn(_mapping, "is_cancel", DbType.Boolean);
            entityType.Property(e => e.Back).HasColumn(_mapping, "is_back", DbType.Boolean);
            entityType.Property(e => e.BatchSubmit).HasColumn(_mapping, "is_batch_submit", DbType.Boolean);
            entityType.Property(e => e.Message).HasColumn(_mapping, "is_send_message", DbType.Boolean);
            entityType.Property(e => e.BackMsg).HasColumn(_mapping, "is_back_message", DbType.Boolean);
            entityType.Property(e => e.BackStart).HasColumn(_mapping, "is_back_start", DbType.Boolean);
            entityType.Property(e => e.AlertDay).HasColumn(_mapping, "alert_day", DbType.Int32);
            entityType.Property(e => e.DeadDay).HasColumn(_mapping, "dead_day", DbType.Int32);
            entityType.Property(e => e.AlertUnit).HasColumn(_mapping, "alert_unit", DbType.Int32);
            entityType.Property(e => e.LastPrompt).HasColumn(_mapping, "last_prompt", DbType.DateTime);
            entityType.Property(e => e.LastUrge).HasColumn(_mapping, "last_urge", DbType.DateTime);
            entityType.Property(e => e.IsExpired).HasColumn(_mapping, "is_expired", DbType.Boolean);
            // FlowEnd is stored as Int32, not as a Boolean like the is_ columns above.
            entityType.Property(e => e.FlowEnd).HasColumn(_mapping, "flowend", DbType.Int32);

            //视图字段忽略
            entityType.Ignore(e => e.Creator);
            entityType.Ignore(e => e.Handler);

            // Both indexes are non-unique, so many tasks may share one InstanceId or PrevId; EF
            // Core names them by convention.
            entityType.HasIndex(e => e.InstanceId);
            entityType.HasIndex(e => e.PrevId);

            entityType.HasKey(e => e.Id);
            // The generator fills Id when a task is added with a null Id; an Id that is already
            // set is kept.
            entityType.Property(e => e.Id).ValueGeneratedOnAdd().HasValueGenerator<SequentialGuidStringGenerator>();

            // Requires the entity to raise property-changed events. EF Core keeps no snapshot, so
            // a change made without an event is not saved.
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);

            entityType.ToTable("tb_sys_workflow_task");
        }
    }
}
