/*
 * Maps user claims to their table in one Configure call. It names each column through HasColumn
 * with the shared _mapping, adds an index on user_id, and keys rows on an Id the application
 * assigns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps IdentityUserClaimEntity onto tb_sys_identity_user_claim.
    /// </summary>
    public class IdentityUserClaimEntityConfig : IEntityTypeConfiguration<IdentityUserClaimEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public IdentityUserClaimEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<IdentityUserClaimEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.UserId).HasColumn(_mapping, "user_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.ClaimType).HasColumn(_mapping, "claim_type", DbType.String, 256);
            entityType.Property(e => e.ClaimValue).HasColumn(_mapping, "claim_value", DbType.String, 1024);
            // HasIndex without IsUnique leaves the index non-unique, so many claim rows may share
            // a user_id.
            entityType.HasIndex(e => e.UserId);
            entityType.HasKey(e => e.Id);
            // With ValueGeneratedNever, Id must be assigned before the row is inserted.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_identity_user_claim");
        }
    }
}
