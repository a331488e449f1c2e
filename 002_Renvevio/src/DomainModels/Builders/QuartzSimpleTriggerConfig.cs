/*
 * Maps the simple trigger entity to tb_sys_qrtz_simple_triggers. It stores three required counters
 * beside the shared three-part trigger key, and it links each row one-to-one to a QuartzTrigger
 * row with cascade delete. Names go through the injected mapping's DefaultCase.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzSimpleTriggerConfig : IEntityTypeConfiguration<QuartzSimpleTrigger>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzSimpleTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzSimpleTrigger> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired();
            // REPEAT_COUNT and TIMES_TRIGGERED are 32-bit integers, while REPEAT_INTERVAL between
            // them is 64-bit. A count above Int32.MaxValue cannot be stored.
            entityType.Property(e => e.RepeatCount).HasColumn(_mapping, _mapping.DefaultCase("REPEAT_COUNT"), DbType.Int32, 0).IsRequired();
            entityType.Property(e => e.RepeatInterval).HasColumn(_mapping, _mapping.DefaultCase("REPEAT_INTERVAL"), DbType.Int64, 0).IsRequired();
            entityType.Property(e => e.TimesTriggered).HasColumn(_mapping, _mapping.DefaultCase("TIMES_TRIGGERED"), DbType.Int32, 0).IsRequired();

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_simple_triggers"));
            entityType.HasKey(x => new { x.SchedName, x.TriggerName, x.TriggerGroup }).HasName("PK_QRTZ_SIMPLE_TRIGGERS");

            // This uses the same pattern as the cron trigger configuration. The primary key also
            // serves as the foreign key and is matched in this order to QuartzTrigger's key.
            // Neither side has a navigation property, and deleting the QuartzTrigger row removes
            // this row too.
            entityType.HasOne<QuartzTrigger>().WithOne().HasForeignKey(typeof(QuartzSimpleTrigger), "SchedName", "TriggerName", "TriggerGroup").OnDelete(DeleteBehavior.Cascade).HasConstraintName("FK_QRTZ_SIMPLE_TRIGGERS_QRTZ_TRIGGERS");
        }
    }
}
