/*
 * Maps the cron trigger entity to tb_sys_qrtz_cron_triggers and ties each row to a QuartzTrigger
 * row that has the same three key values. Column and table names go through the injected mapping's
 * DefaultCase, as in the other configurations in this folder.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzCronTriggerConfig : IEntityTypeConfiguration<QuartzCronTrigger>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzCronTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzCronTrigger> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired();
            // The cron expression is required and sized 120, while the time zone in the next
            // column is sized 80 and may be null.
            entityType.Property(e => e.CronExpression).HasColumn(_mapping, _mapping.DefaultCase("CRON_EXPRESSION"), DbType.String, 120).IsRequired();
            entityType.Property(e => e.TimeZoneId).HasColumn(_mapping, _mapping.DefaultCase("TIME_ZONE_ID"), DbType.String, 80).IsRequired(false);

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_cron_triggers"));
            entityType.HasKey(x => new { x.SchedName, x.TriggerName, x.TriggerGroup }).HasName("PK_QRTZ_CRON_TRIGGERS");

            // This is a one-to-one link with no navigation properties on either side. The three
            // foreign key properties are also this entity's primary key, and EF Core matches them
            // in this order against QuartzTrigger's primary key, so that key must have three parts
            // of matching types. With Cascade, deleting the QuartzTrigger row also deletes its
            // cron row.
            entityType.HasOne<QuartzTrigger>().WithOne().HasForeignKey(typeof(QuartzCronTrigger), "SchedName", "TriggerName", "TriggerGroup").OnDelete(DeleteBehavior.Cascade).HasConstraintName("FK_QRTZ_CRON_TRIGGERS_QRTZ_TRIGGERS");
        }
    }
}
