/*
 * Maps the credential entity onto table tb_sys_token via HasColumn and the injected
 * IDbTypeMapping. Unlike the other entity configs here, the key is a string that EF Core fills in
 * itself when the entity is added.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class CredentialEntityConfig : IEntityTypeConfiguration<CredentialEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public CredentialEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<CredentialEntity> entityType)
        {
            // Length 36 fits a GUID string in its standard hyphenated form, which is what the
            // generator configured below writes into Id.
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.AnsiString, 36);
            entityType.Property(e => e.UserId)
                .HasColumn(_mapping, "user_id", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "type", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Target)
                .HasColumn(_mapping, "target", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Hash)
                .HasColumn(_mapping, "hash", System.Data.DbType.AnsiString, 64);
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "date_created", System.Data.DbType.DateTime)
                .IsRequired(true);
            // date_expired is optional, so a credential can be stored with no expiry, and
            // ExpiredDate must then be a nullable type.
            entityType.Property(e => e.ExpiredDate)
                .HasColumn(_mapping, "date_expired", System.Data.DbType.DateTime)
                .IsRequired(false);

            entityType.HasKey(e => e.Id);
            // SequentialGuidStringGenerator fills Id when the entity is added with Id still unset,
            // so callers do not need to assign it.
            entityType.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasValueGenerator<SequentialGuidStringGenerator>();
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
            entityType.ToTable("tb_sys_token");
        }
    }
}
