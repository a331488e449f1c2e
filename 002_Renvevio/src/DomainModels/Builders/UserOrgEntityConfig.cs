/*
 * Maps user-to-department rows to their table. Configure names each column through HasColumn with
 * the injected _mapping, indexes user_id, and keys rows on an Id the application assigns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps UserOrgEntity onto tb_sys_user_org, the department of each user.
    /// </summary>
    public class UserOrgEntityConfig : IEntityTypeConfiguration<UserOrgEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public UserOrgEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<UserOrgEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.UserId).HasColumn(_mapping, "user_id", DbType.Int32).IsRequired();
            // UserId and DeptId are both required, and no unique constraint covers the pair, so
            // the mapping allows several rows for one user.
            entityType.Property(e => e.DeptId).HasColumn(_mapping, "dept_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired(false);
            entityType.HasIndex(e => e.UserId);
            entityType.HasKey(e => e.Id);
            // The caller must set Id, since EF Core never generates it.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_user_org");
        }
    }
}
