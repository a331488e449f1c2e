/*
 * Maps the mutable name entity onto tb_sys_mutable_name, with column types resolved through the
 * injected IDbTypeMapping. Each row stores, for one owner, a typed string value with an optional
 * sub id and an active flag. Id is supplied by the caller.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class MutableNameEntityConfig : IEntityTypeConfiguration<MutableNameEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public MutableNameEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<MutableNameEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32);
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            // State is persisted as the boolean is_active column and must always have a value.
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "type", DbType.Int32)
                .IsRequired();
            // subid and value are optional strings, each limited to 64 characters.
            entityType.Property(e => e.SubId)
                .HasColumn(_mapping, "subid", DbType.String, 64);
            entityType.Property(e => e.Value)
                .HasColumn(_mapping, "value", DbType.String, 64);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // Id is not marked required above, but as the key it is non-nullable anyway. This call
            // stops EF Core from generating it, so callers must set it.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // table
            entityType.ToTable("tb_sys_mutable_name");
        }
    }
}
