/*
 * Maps the cron job trigger entity onto tb_sys_cronjob_trigger in the same way: each property gets
 * a column name and DbType resolved through the injected IDbTypeMapping when EF Core builds the
 * model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels
{
    public class CronJobTriggerEntityConfig : IEntityTypeConfiguration<CronJobTriggerEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public CronJobTriggerEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        /// <summary>
        /// Virtual, so a derived configuration can override or extend the column setup for a
        /// particular database.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<CronJobTriggerEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(this._mapping, "id", System.Data.DbType.Int32, 0, 0)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(this._mapping, "owner_id", System.Data.DbType.Int32);
            entityType.Property(e => e.Type)
                .HasColumn(this._mapping, "type", System.Data.DbType.Int32);
            entityType.Property(e => e.CronExpression)
                .HasColumn(this._mapping, "cron_expression", System.Data.DbType.String, -1);
            entityType.Property(e => e.StartTime)
                .HasColumn(this._mapping, "start_time", System.Data.DbType.DateTime, 0);

            // With ValueGeneratedNever, inserts carry the Id supplied by the caller, and the
            // database does not assign one.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_cronjob_trigger");
        }
    }
}
