/*
 * Maps the blob trigger entity to the tb_sys_qrtz_blob_triggers table. The constructor stores an
 * IDbTypeMapping, and Configure passes it to every HasColumn call together with a name that first
 * goes through DefaultCase. Because the constructor needs that mapping, EF Core cannot build this
 * class by itself; a caller creates it and hands it to the model builder.
 */
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;

namespace Renvevio.DomainModels.Builders
{
    public class QuartzBlobTriggerConfig : IEntityTypeConfiguration<QuartzBlobTrigger>
    {
        /// <summary>
        /// Protected, so a subclass that overrides Configure works with the same mapping when it
        /// adds to these settings or replaces them.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;
        public QuartzBlobTriggerConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        public virtual void Configure(EntityTypeBuilder<QuartzBlobTrigger> entityType)
        {
            entityType.Property(e => e.SchedName).HasColumn(_mapping, _mapping.DefaultCase("SCHED_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerName).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_NAME"), DbType.String, 50).IsRequired();
            entityType.Property(e => e.TriggerGroup).HasColumn(_mapping, _mapping.DefaultCase("TRIGGER_GROUP"), DbType.String, 50).IsRequired();
            // BLOB_DATA is the only optional column here, so a row may exist with no data while
            // its three key columns are still required.
            entityType.Property(e => e.BlobData).HasColumn(_mapping, _mapping.DefaultCase("BLOB_DATA"), DbType.Binary, -1).IsRequired(false);

            entityType.ToTable(_mapping.DefaultCase("tb_sys_qrtz_blob_triggers"));
            // The three properties form the primary key in this order, so the same name and group
            // may repeat under another scheduler name.
            entityType.HasKey(x => new { x.SchedName, x.TriggerName, x.TriggerGroup }).HasName("PK_QRTZ_BLOB_TRIGGERS");
        }
    }
}
