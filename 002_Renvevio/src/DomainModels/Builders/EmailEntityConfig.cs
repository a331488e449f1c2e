/*
 * Maps the mail account type to its table in one Configure pass. Each property gets a column name,
 * a DbType and an optional length through HasColumn with the injected _mapping, and then the key
 * and the table are set.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Maps EmailEntity onto tb_sys_email, the mail account of a user (owner_id 0 for the system).
    /// </summary>
    public class EmailEntityConfig : IEntityTypeConfiguration<EmailEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public EmailEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<EmailEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32).IsRequired();
            entityType.Property(e => e.Name).HasColumn(_mapping, "name", DbType.String, 64);
            // Address, credential and SMTP host are non-Unicode AnsiString columns of up to 255
            // characters, while SmtpPort is a required integer.
            entityType.Property(e => e.Address).HasColumn(_mapping, "email_address", DbType.AnsiString, 255);
            entityType.Property(e => e.Credential).HasColumn(_mapping, "credential", DbType.AnsiString, 255);
            entityType.Property(e => e.SmtpHost).HasColumn(_mapping, "smtp_host", DbType.AnsiString, 255);
            entityType.Property(e => e.SmtpPort).HasColumn(_mapping, "smtp_port", DbType.Int32).IsRequired();
            entityType.HasKey(e => e.Id);
            // EF Core never generates Id here, so callers must set it before inserting.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_email");
        }
    }
}
