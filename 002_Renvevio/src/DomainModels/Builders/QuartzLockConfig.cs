/*
 * Maps the lock entity to tb_sys_qrtz_locks. The table has just two columns, and both together
 * form its key.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzLockConfig : IEntityTypeConfiguration<QuartzLock>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzLockConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzLock> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            // Sized 40, which is smaller than the 50 used for the scheduler name.
            entityType.Property(e => e.LockName).HasColumn(_mapping, _mapping.DefaultCase("LOCK_NAME"), DbType.String, 40).IsRequired();

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_locks"));
            // A lock name can appear at most once under each scheduler name. Because there are no
            // other columns, a row only records that the pair exists.
            entityType.HasKey(x => new { x.SchedName, x.LockName }).HasName("PK_QRTZ_LOCKS");
        }
    }
}
