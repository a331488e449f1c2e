/*
 * Configure names each column through HasColumn with the injected _mapping, then sets a key the
 * application assigns and the table name.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps PermissionEntity onto tb_sys_role_org, a role held in a department.
    /// </summary>
    public class PermissionEntityConfig : IEntityTypeConfiguration<PermissionEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public PermissionEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<PermissionEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            // RoleId and DeptId are both nullable, so a row may hold NULL in either. No foreign
            // keys or indexes are declared for them.
            entityType.Property(e => e.RoleId).HasColumn(_mapping, "role_id", DbType.Int32).IsRequired(false);
            entityType.Property(e => e.DeptId).HasColumn(_mapping, "dept_id", DbType.Int32).IsRequired(false);
            // CreateUser is required, while CreateDate may be NULL.
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired(false);
            entityType.HasKey(e => e.Id);
            // EF Core never generates Id, so the caller assigns it.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_role_org");
        }
    }
}
