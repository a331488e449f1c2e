/*
 * Maps the workflow task log entity to tb_sys_workflow_task_log. Each stored property goes through
 * HasColumn with the injected mapping, and only Handler is left unmapped. The string Id is the
 * key, filled by SequentialGuidStringGenerator when a log is added. Like the task mapping, it uses
 * change-notification tracking, but it declares no indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WorkFlowTaskLogEntityConfig : IEntityTypeConfiguration<WorkFlowTaskLogEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WorkFlowTaskLogEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<WorkFlowTaskLogEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.AnsiString, 36);
            entityType.Property(e => e.Name).HasColumn(_mapping, "log_name", DbType.String, 64);
            // TaskId and InstanceId use the same 36-character ANSI width as Id and are plain
            // columns, with no index or relationship configured here.
            entityType.Property(e => e.TaskId).HasColumn(_mapping, "task_id", DbType.AnsiString, 36);
            entityType.Property(e => e.InstanceId).HasColumn(_mapping, "instance_id", DbType.AnsiString, 36);
            // Only ActivityId, DealType and DealUser are marked required; the remaining columns
            // take their nullability from their property types.
            entityType.Property(e => e.ActivityId).HasColumn(_mapping, "activity_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.DealType).HasColumn(_mapping, "deal_type", DbType.Int32).IsRequired();
            entityType.Property(e => e.DealUser).HasColumn(_mapping, "deal_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.DealDate).HasColumn(_mapping, "deal_date", DbType.DateTime);
            entityType.Property(e => e.Description).HasColumn(_mapping, "description", DbType.String, 1024);
            entityType.Property(e => e.SubmissionOpinion).HasColumn(_mapping, "submission_opinion", DbType.String, 1000);
            entityType.Property(e => e.OpinionNote).HasColumn(_mapping, "opinion_note", DbType.String, 4000);
            entityType.Property(e => e.ReportId).HasColumn(_mapping, "report_id", DbType.Int32);
            entityType.Property(e => e.SubmitDate).HasColumn(_mapping, "submit_date", DbType.DateTime);

            //视图字段忽略
            entityType.Ignore(e => e.Handler);

            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedOnAdd().HasValueGenerator<SequentialGuidStringGenerator>();

            // The entity must implement INotifyPropertyChanged for this strategy, or EF Core model
            // validation fails.
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);

            entityType.ToTable("tb_sys_workflow_task_log");
        }
    }
}
