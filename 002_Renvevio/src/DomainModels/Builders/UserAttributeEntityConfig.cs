/*
 * Maps per-user name/value attributes to their table. Configure names each column through
 * HasColumn with the injected _mapping, gives the user_id index an explicit name, and keys rows on
 * an Id the application assigns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps UserAttributeEntity onto tb_sys_user_property, indexed by user.
    /// </summary>
    public class UserAttributeEntityConfig : IEntityTypeConfiguration<UserAttributeEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public UserAttributeEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<UserAttributeEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.UserId).HasColumn(_mapping, "user_id", DbType.Int32).IsRequired();
            // Type is a required integer, stored beside Name (up to 255) and Value (up to 512).
            entityType.Property(e => e.Type).HasColumn(_mapping, "type", DbType.Int32).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 255);
            entityType.Property(e => e.Value).HasColumn(_mapping, "value", DbType.String, 512);
            // HasName fixes the database name of the index instead of the one EF Core would
            // derive. The index is not unique, so one user may have many attribute rows.
            entityType.HasIndex(e => e.UserId).HasName("IX_tb_sys_user_property_user_id");
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_user_property");
        }
    }
}
