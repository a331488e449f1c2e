/*
 * Maps the scheduler state entity to tb_sys_qrtz_scheduler_state. It holds one row for each
 * instance name within a scheduler name, and that row carries two required 64-bit values.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzSchedulerStateConfig : IEntityTypeConfiguration<QuartzSchedulerState>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzSchedulerStateConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzSchedulerState> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.InstanceName).HasColumn(_mapping, _mapping.DefaultCase("INSTANCE_NAME"), DbType.String, 50).IsRequired();
            // Both values are stored as 64-bit integers with no date type. The code that writes
            // LAST_CHECKIN_TIME and CHECKIN_INTERVAL sets what unit they use.
            entityType.Property(e => e.LastCheckInTime).HasColumn(_mapping, _mapping.DefaultCase("LAST_CHECKIN_TIME"), DbType.Int64, 0).IsRequired();
            entityType.Property(e => e.CheckinInterval).HasColumn(_mapping, _mapping.DefaultCase("CHECKIN_INTERVAL"), DbType.Int64, 0).IsRequired();

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_scheduler_state"));
            // Registering the same instance name twice under one scheduler name breaks this key.
            entityType.HasKey(x => new { x.SchedName, x.InstanceName }).HasName("PK_QRTZ_SCHEDULER_STATE");
        }
    }
}
