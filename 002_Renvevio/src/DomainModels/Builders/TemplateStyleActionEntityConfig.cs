/*
 * Maps TemplateStyleActionEntity onto the tb_sys_template_style_action table for Entity Framework
 * Core, with Id as a key that the caller assigns. Like the mobile style config, it passes the
 * injected IDbTypeMapping to HasColumn with each column's name, DbType and size. Filter text and
 * its raw and binary forms, the expression, referenced fields and activity ids are stored as
 * bounded strings or bytes. Changes are tracked through entity notifications rather than by
 * comparing snapshots.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateStyleActionEntityConfig : IEntityTypeConfiguration<TemplateStyleActionEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public TemplateStyleActionEntityConfig(IDbTypeMapping mapping) 
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<TemplateStyleActionEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
            // The Name property is stored in a column whose name differs from the property name.
            entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64);
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
            entityType.Property(e => e.Timing).HasColumn(_mapping, "apply_timing", DbType.Int32).IsRequired();
            entityType.Property(e => e.Filter).HasColumn(_mapping, "filter", DbType.String, 4000);
            entityType.Property(e => e.RawFilter).HasColumn(_mapping, "raw_filter", DbType.String, 4000);
            // AstFilter is held as bytes, up to 8000, next to the textual Filter and RawFilter
            // columns.
            entityType.Property(e => e.AstFilter).HasColumn(_mapping, "ast_filter", DbType.Binary, 8000);
            entityType.Property(e => e.Expression).HasColumn(_mapping, "expression", DbType.String, 4000);
            entityType.Property(e => e.ReferenceFields).HasColumn(_mapping, "ref_field", DbType.String, 1000);
            entityType.Property(e => e.ApplyWorkFlow).HasColumn(_mapping, "is_in_workflow", DbType.Boolean).IsRequired();
            // Only WorkFlowId is explicitly optional, so a row can have no workflow even when
            // is_in_workflow is set.
            entityType.Property(e => e.WorkFlowId).HasColumn(_mapping, "workflow_id", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.ActivityIdList).HasColumn(_mapping, "activity_id", DbType.String, 4000);
            entityType.Property(e => e.OriginField).HasColumn(_mapping, "origin_field", DbType.Int32).IsRequired();
            entityType.Property(e => e.HeadOffset).HasColumn(_mapping, "head_offset", DbType.Int32).IsRequired();
            entityType.Property(e => e.TailOffset).HasColumn(_mapping, "tail_offset", DbType.Int32).IsRequired();
            entityType.Property(e => e.Direction).HasColumn(_mapping, "direction", DbType.Int32).IsRequired();
            entityType.Property(e => e.Action).HasColumn(_mapping, "action", DbType.Int32).IsRequired();
            entityType.Property(e => e.MobileField).HasColumn(_mapping, "mobile_field", DbType.String, 4000);



            entityType.HasKey(e => e.Id);
            // Ids are never generated, so callers must assign a unique Id before inserting.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_template_style_action");
            // With ChangedNotifications, EF Core requires the entity to implement
            // INotifyPropertyChanged and learns of edits only from its PropertyChanged events. A
            // setter that does not raise the event leaves that change unsaved.
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
