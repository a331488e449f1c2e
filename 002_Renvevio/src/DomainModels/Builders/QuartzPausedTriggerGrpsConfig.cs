/*
 * Maps the paused trigger group entity to tb_sys_qrtz_paused_trigger_grps, with column and table
 * names run through the injected mapping's DefaultCase.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzPausedTriggerGrpsConfig : IEntityTypeConfiguration<QuartzPausedTriggerGrps>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzPausedTriggerGrpsConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzPausedTriggerGrps> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired();

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_paused_trigger_grps"));
            // Both columns are the key, and there are no others. A row existing is itself the
            // recorded fact, and each trigger group can appear at most once per scheduler name.
            entityType.HasKey(x => new { x.SchedName, x.TriggerGroup }).HasName("PK_QRTZ_PAUSED_TRIGGER_GRPS");
        }
    }
}
