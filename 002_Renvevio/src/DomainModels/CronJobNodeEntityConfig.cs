/*
 * Maps the cron job node entity onto the tb_sys_cronjob_node table for Entity Framework Core. Each
 * property gets a column name and DbType through the injected IDbTypeMapping. The model builder
 * calls Configure when it builds the model, and every HasColumn call shares the mapping passed to
 * the constructor, so the column types follow whatever that mapping resolves.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels
{
    public class CronJobNodeEntityConfig : IEntityTypeConfiguration<CronJobNodeEntity>
    {
        /// <summary>
        /// Kept protected so a subclass overriding Configure can reuse the same mapping.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
        public CronJobNodeEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<CronJobNodeEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(this._mapping, "id", System.Data.DbType.Int32, 0, 0)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(this._mapping, "owner_id", System.Data.DbType.Int32);
            entityType.Property(e => e.Name)
                .HasColumn(this._mapping, "name", System.Data.DbType.String, 64)
                .IsRequired();
            entityType.Property(e => e.State)
                .HasColumn(this._mapping, "is_active", System.Data.DbType.Boolean);
            entityType.Property(e => e.Seq)
                .HasColumn(this._mapping, "seq", System.Data.DbType.Int32);
            entityType.Property(e => e.Type)
                .HasColumn(this._mapping, "type", System.Data.DbType.Int32);
            entityType.Property(e => e.TargetId)
                .HasColumn(this._mapping, "target_id", System.Data.DbType.Int32);
            entityType.Property(e => e.Body)
                .HasColumn(this._mapping, "body", System.Data.DbType.Binary, -1);

            // Id is the primary key and the database never generates it, so callers must assign it
            // before inserting each node.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_cronjob_node");
        }
    }
}
