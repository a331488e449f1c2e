/*
 * Tells Entity Framework Core how UserEntity maps onto its table. Each property gets a column
 * name, a database type and, for text, a maximum length, passed to HasColumn together with the
 * injected IDbTypeMapping. Configure then sets the key, an index, the soft-delete filter and the
 * table name. Configure only reads _mapping, so one instance can serve repeated calls from the
 * model builder.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps UserEntity onto tb_sys_user; the department and permissions of a user are kept in tb_sys_user_org and tb_sys_user_role.
    /// </summary>
    public class UserEntityConfig : IEntityTypeConfiguration<UserEntity>
    {
        /// <summary>
        /// Protected so that a subclass overriding the virtual Configure can pass the same mapping
        /// to its own columns.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public UserEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<UserEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "user_name", DbType.String, 64);
            entityType.Property(e => e.LoginName).HasColumn(_mapping, "login_name", DbType.String, 64).IsRequired();
            entityType.Property(e => e.Password).HasColumn(_mapping, "password", DbType.String, 256);
            entityType.Property(e => e.Mobile).HasColumn(_mapping, "mobile", DbType.String, 32);
            entityType.Property(e => e.Email).HasColumn(_mapping, "email", DbType.String, 255);
            entityType.Property(e => e.Avatar).HasColumn(_mapping, "avatar", DbType.String, 1024);
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean).IsRequired();
            entityType.Property(e => e.IsDeleted).HasColumn(_mapping, "is_deleted", DbType.Boolean).IsRequired();
            entityType.Property(e => e.Source).HasColumn(_mapping, "source", DbType.Int32).IsRequired();
            entityType.Property(e => e.OpenId).HasColumn(_mapping, "open_id", DbType.String, 128);
            entityType.Property(e => e.LdapId).HasColumn(_mapping, "ldap_id", DbType.String, 128);
            entityType.Property(e => e.Signature).HasColumn(_mapping, "signature", DbType.Int32).IsRequired();
            entityType.Property(e => e.AccessFailedCount).HasColumn(_mapping, "access_failed", DbType.Int32).IsRequired();
            // IsRequired(false) makes these two date columns nullable, matching the nullable
            // properties they back.
            entityType.Property(e => e.PasswordLastChanged).HasColumn(_mapping, "password_lastchanged", DbType.DateTime).IsRequired(false);
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime).IsRequired(false);
            // A plain, non-unique index: it helps lookups by login_name but does not by itself
            // stop two rows from sharing one.
            entityType.HasIndex(e => e.LoginName);
            // Deleted users are only flagged; the queries that still want them ignore this filter.
            entityType.HasQueryFilter(e => !e.IsDeleted);
            entityType.HasKey(e => e.Id);
            // The database never generates ids here, so every new user needs its Id set before
            // saving, and a repeated Id fails on the key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_user");
        }
    }
}
