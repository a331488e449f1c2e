/*
 * Maps the workflow instance entity to the tb_sys_workflow_instance table. Configure passes each
 * stored property's column name, DbType and size to HasColumn with the injected mapping. It leaves
 * four view-only properties unmapped, makes the string Id the key filled by
 * SequentialGuidStringGenerator on add, and turns on change-notification tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class WorkFlowInstanceEntityConfig : IEntityTypeConfiguration<WorkFlowInstanceEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public WorkFlowInstanceEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<WorkFlowInstanceEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.AnsiString, 36);
            // Columns marked IsRequired are non-nullable; the others take their nullability from
            // the property type.
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "workflow_name", DbType.AnsiString, 64);
            entityType.Property(e => e.StartDate).HasColumn(_mapping, "start_date", DbType.DateTime).IsRequired();
            entityType.Property(e => e.EndDate).HasColumn(_mapping, "end_date", DbType.DateTime);
            entityType.Property(e => e.StartUser).HasColumn(_mapping, "start_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.Status).HasColumn(_mapping, "status", DbType.Int32).IsRequired();
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
            entityType.Property(e => e.Version).HasColumn(_mapping, "version", DbType.Int32).IsRequired();
            entityType.Property(e => e.WorkFlowChart).HasColumn(_mapping, "flow_chart", DbType.String, -1);
            entityType.Property(e => e.StartId).HasColumn(_mapping, "start_id", DbType.Int32).IsRequired();

            //视图字段忽略
            entityType.Ignore(e => e.Creator);
            entityType.Ignore(e => e.Note);
            entityType.Ignore(e => e.TemplateId);
            entityType.Ignore(e => e.RecordId);

            entityType.HasKey(e => e.Id);
            // EF Core generates no values for a string key by convention. This registration fills
            // Id only when an entity is added with Id still null, and keeps an Id the caller has
            // set.
            entityType.Property(e => e.Id).ValueGeneratedOnAdd().HasValueGenerator<SequentialGuidStringGenerator>();

            // EF Core then relies on property-changed events instead of snapshots, so the entity
            // must implement INotifyPropertyChanged or model validation fails.
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);

            entityType.ToTable("tb_sys_workflow_instance");
        }
    }
}
