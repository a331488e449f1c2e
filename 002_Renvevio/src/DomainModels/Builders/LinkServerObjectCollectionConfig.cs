/*
 * Maps LinkServerObjectCollection onto tb_sys_link_object_collection. Configure is virtual and
 * _mapping is protected, so a subclass can replace or extend the mapping. Every column goes
 * through HasColumn with that mapping. Of the four configured columns, only collect_time accepts
 * null.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class LinkServerObjectCollectionConfig : IEntityTypeConfiguration<LinkServerObjectCollection>
    {
        protected readonly IDbTypeMapping _mapping;

        public LinkServerObjectCollectionConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LinkServerObjectCollection> entityType)
        {
            entityType.Property(e => e.Id)
               .HasColumn(_mapping, "id", DbType.Int32)
               .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();

            // State holds the collect_result integer rather than a boolean active flag.
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "collect_result", DbType.Int32)
                .IsRequired();

            // collect_time is nullable, so code reading CollectedTime must allow for a missing
            // value.
            entityType.Property(e => e.CollectedTime)
                .HasColumn(_mapping, "collect_time", DbType.DateTime)
                .IsRequired(false);

            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_link_object_collection");
        }
    }
}
