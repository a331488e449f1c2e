/*
 * Maps the job detail entity to tb_sys_qrtz_job_details. Every column and the table name go
 * through the injected mapping's DefaultCase, and the key is the scheduler name, job name and job
 * group.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzJobDetailConfig : IEntityTypeConfiguration<QuartzJobDetail>
    {
        protected readonly IDbTypeMapping _mapping;
        public QuartzJobDetailConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzJobDetail> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.JobName).HasColumn(_mapping, _mapping.DefaultCase("JOB_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.JobGroup).HasColumn(_mapping, _mapping.DefaultCase("JOB_GROUP"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.Description).HasColumn(_mapping, _mapping.DefaultCase("DESCRIPTION"), DbType.String, 250).IsRequired(false);
            // The job class name is required and sized 250. DESCRIPTION has the same size but may
            // be null.
            entityType.Property(e => e.JobClassName).HasColumn(_mapping, _mapping.DefaultCase("JOB_CLASS_NAME"), DbType.String, 250).IsRequired();
            // All four flags are required here. In the fired trigger table, NonConcurrent and
            // RequestRecovery may be null, so the same property names do not share the same
            // nullability across the two tables.
            entityType.Property(e => e.Durable).HasColumn(_mapping, _mapping.DefaultCase("IS_DURABLE"), DbType.Boolean, 0).IsRequired();
            entityType.Property(e => e.NonConcurrent).HasColumn(_mapping, _mapping.DefaultCase("IS_NONCONCURRENT"), DbType.Boolean, 0).IsRequired();
            entityType.Property(e => e.UpdateData).HasColumn(_mapping, _mapping.DefaultCase("IS_UPDATE_DATA"), DbType.Boolean, 0).IsRequired();
            entityType.Property(e => e.RequestRecovery).HasColumn(_mapping, _mapping.DefaultCase("REQUESTS_RECOVERY"), DbType.Boolean, 0).IsRequired();
            // JOB_DATA is the only binary column and it is optional, so a job can be stored
            // without any data.
            entityType.Property(e => e.JobData).HasColumn(_mapping, _mapping.DefaultCase("JOB_DATA"), DbType.Binary, -1).IsRequired(false);

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_job_details"));
            // One row per job name and group within each scheduler name; the same name in a
            // different group is a separate row.
            entityType.HasKey(x => new { x.SchedName, x.JobName, x.JobGroup }).HasName("PK_QRTZ_JOB_DETAILS");
        }
    }
}
