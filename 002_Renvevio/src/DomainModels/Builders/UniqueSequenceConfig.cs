/*
 * Maps UniqueSequence onto tb_sys_sequence. Each row is keyed by a caller-assigned Id and holds a
 * Seq value plus an update time and a version, both used for optimistic concurrency.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class UniqueSequenceConfig : IEntityTypeConfiguration<UniqueSequence>
    {
        protected readonly IDbTypeMapping _mapping;

        public UniqueSequenceConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<UniqueSequence> entityType)
        {
            entityType.Property(e => e.Id)
               .HasColumn(_mapping, "id", DbType.Int32)
               .IsRequired();

            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32)
                .IsRequired();

            // As a concurrency token, update_time's original value is added to the WHERE clause of
            // EF Core's UPDATE and DELETE. If another writer changed it first, no row matches and
            // SaveChanges throws DbUpdateConcurrencyException.
            entityType.Property(e => e.UpdateTime)
                .HasColumn(_mapping, "update_time", DbType.DateTime2)
                .IsRequired()
                .IsConcurrencyToken();

            // Version is a second token, so an update succeeds only when both update_time and
            // update_version still match the values that were read.
            entityType.Property(e => e.Version)
                .HasColumn(_mapping, "update_version", DbType.Int32)
                .IsRequired()
                .IsConcurrencyToken();

            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_sequence");
        }
    }
}
