/*
 * Maps the command entity onto table tb_sys_command, sending each column name, DbType and length
 * through HasColumn with the injected IDbTypeMapping. The filter is stored in several forms side
 * by side: filter and raw_filter as text, ast_filter and ast_command as binary. TemplateName is
 * left out of the table. Configure is virtual, so a subclass can extend it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class CommandEntityConfig : IEntityTypeConfiguration<CommandEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public CommandEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<CommandEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", System.Data.DbType.Int32)
                .IsRequired(true);
            entityType.Property(e => e.Filter)
                .HasColumn(_mapping, "filter", System.Data.DbType.String, -1);
            entityType.Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", System.Data.DbType.String, -1);
            entityType.Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", System.Data.DbType.Binary, -1);
            entityType.Property(e => e.AstCommand)
                .HasColumn(_mapping, "ast_command", System.Data.DbType.Binary, -1);
            entityType.Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000);
            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", System.Data.DbType.Int32);
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", System.Data.DbType.DateTime);
            entityType.Property(e => e.TemplateId)
                .HasColumn(_mapping, "template_id", System.Data.DbType.Int32);

            // TemplateName is ignored, so it is never read from or written to tb_sys_command and
            // holds only what code sets in memory.
            entityType.Ignore(e => e.TemplateName);

            entityType.HasKey(e => e.Id);
            // ValueGeneratedNever leaves Id entirely to the caller, and EF Core inserts whatever
            // Id holds, including 0. Two unsaved commands that are both left at 0 clash in the
            // change tracker.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_command");
            entityType.HasChangeTrackingStrategy(ChangeTrackingStrategy.ChangedNotifications);
        }
    }
}
