/*
 * Maps stored user tokens to their table in a single Configure call. Unlike the other mappings
 * here, its string Id is generated on add. Rows are indexed by user and end point together.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps IdentityUserTokenEntity onto tb_sys_identity_user_token; the key is a generated string.
    /// </summary>
    public class IdentityUserTokenEntityConfig : IEntityTypeConfiguration<IdentityUserTokenEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public IdentityUserTokenEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<IdentityUserTokenEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.AnsiString, 64).IsRequired();
            entityType.Property(e => e.UserId).HasColumn(_mapping, "user_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.EndPoint).HasColumn(_mapping, "end_point", DbType.Int32).IsRequired();
            entityType.Property(e => e.LoginProvider).HasColumn(_mapping, "login_provider", DbType.String, 128);
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 128);
            entityType.Property(e => e.Value).HasColumn(_mapping, "value", DbType.String, -1);
            entityType.Property(e => e.RemoteIp).HasColumn(_mapping, "remote_ip", DbType.AnsiString, 64);
            // CreateDate and Expires are both required here, unlike the optional create_date
            // columns of the other tables.
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired();
            entityType.Property(e => e.Expires).HasColumn(_mapping, "expire_date", DbType.DateTime).IsRequired();
            entityType.HasKey(e => e.Id);
            // With ValueGeneratedOnAdd, EF Core treats a new entity whose Id holds the default
            // value as one whose key is to be generated, rather than inserting that value as
            // given.
            entityType.Property(e => e.Id).ValueGeneratedOnAdd();
            // UserId comes first in this composite index, so the index serves lookups by UserId
            // alone as well as by UserId and EndPoint together.
            entityType.HasIndex(e => new { e.UserId, e.EndPoint });
            entityType.ToTable("tb_sys_identity_user_token");
        }
    }
}
