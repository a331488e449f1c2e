/*
 * Maps roles to their table in one Configure pass. It names each column, with its DbType and text
 * length, through HasColumn with the injected _mapping, then sets the key and the table.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps RoleEntity onto tb_sys_role.
    /// </summary>
    public class RoleEntityConfig : IEntityTypeConfiguration<RoleEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public RoleEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<RoleEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            // Owner, Type, State and Seq are all required here, whereas the department mapping
            // leaves seq optional.
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "role_name", DbType.String, 64);
            entityType.Property(e => e.Type).HasColumn(_mapping, "base_type", DbType.Int32).IsRequired();
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
            // CreateDate is the only column made optional with IsRequired(false).
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired(false);
            entityType.HasKey(e => e.Id);
            // Because EF Core never generates Id, a new role must carry its Id before it is saved.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_role");
        }
    }
}
