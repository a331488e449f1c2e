/*
 * Maps the fired trigger entity to tb_sys_qrtz_fired_triggers and adds six named indexes over it.
 * Each column name and the table name go through the injected mapping's DefaultCase before they
 * reach EF Core. The primary key is SchedName plus EntryId and does not include the trigger's name
 * or group.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzFiredTriggerConfig : IEntityTypeConfiguration<QuartzFiredTrigger>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzFiredTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzFiredTrigger> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            // Together with SchedName, EntryId forms the key. A trigger name and group can
            // therefore appear in many rows, one per entry id.
            entityType.Property(e => e.EntryId).HasColumn(_mapping, _mapping.DefaultCase("ENTRY_ID"), DbType.String, 140).IsRequired();
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.InstanceName).HasColumn(_mapping, _mapping.DefaultCase("INSTANCE_NAME"), DbType.String, 50).IsRequired();
            // FIRED_TIME and SCHED_TIME are stored as 64-bit integers rather than date types, so
            // the code that writes them decides their unit.
            entityType.Property(e => e.FiredTime).HasColumn(_mapping, _mapping.DefaultCase("FIRED_TIME"), DbType.Int64, 0).IsRequired();
            entityType.Property(e => e.SchedTime).HasColumn(_mapping, _mapping.DefaultCase("SCHED_TIME"), DbType.Int64, 0).IsRequired();
            entityType.Property(e => e.Priority).HasColumn(_mapping, _mapping.DefaultCase("PRIORITY"), DbType.Int32, 0).IsRequired();
            // STATE is required and sized 16.
            entityType.Property(e => e.State).HasColumn(_mapping, _mapping.DefaultCase("STATE"), DbType.String, 16).IsRequired();
            // The job columns and both flags below may be null. For the two Boolean flags, EF Core
            // accepts IsRequired(false) only if the property type can hold null, which means bool?
            // and not bool.
            entityType.Property(e => e.JobName).HasColumn(_mapping, _mapping.DefaultCase("JOB_NAME"), DbType.String, 50).IsRequired(false);
            entityType.Property(e => e.JobGroup).HasColumn(_mapping, _mapping.DefaultCase("JOB_GROUP"), DbType.String, 50).IsRequired(false);
            entityType.Property(e => e.NonConcurrent).HasColumn(_mapping, _mapping.DefaultCase("IS_NONCONCURRENT"), DbType.Boolean, 0).IsRequired(false);
            entityType.Property(e => e.RequestRecovery).HasColumn(_mapping, _mapping.DefaultCase("REQUESTS_RECOVERY"), DbType.Boolean, 0).IsRequired(false);

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_fired_triggers"));
            entityType.HasKey(x => new { x.SchedName, x.EntryId }).HasName("PK_QRTZ_FIRED_TRIGGERS");

            // Every index starts with SchedName, and the database can only seek into one when a
            // query also filters on the columns that follow it, in the order given. The index
            // names are set here so they stay the same across providers.
            entityType.HasIndex("SchedName", "InstanceName").HasName("IDX_QRTZ_FT_TRIG_INST_NAME");
            entityType.HasIndex("SchedName", "InstanceName", "RequestRecovery").HasName("IDX_QRTZ_FT_INST_JOB_REQ_RCVRY");
            entityType.HasIndex("SchedName", "JobName", "JobGroup").HasName("IDX_QRTZ_FT_J_G");
            entityType.HasIndex("SchedName", "JobGroup").HasName("IDX_QRTZ_FT_JG");
            entityType.HasIndex("SchedName", "TriggerName", "TriggerGroup").HasName("IDX_QRTZ_FT_T_G");
            entityType.HasIndex("SchedName", "TriggerGroup").HasName("IDX_QRTZ_FT_TG");
        }
    }
}
