/*
 * Maps InformationEntity onto tb_sys_information for EF Core. Configure binds each stored property
 * to a column and a DbType via HasColumn and the injected IDbTypeMapping, flags the required ones,
 * drops Columns from the model and sets Id as a caller-assigned primary key. Besides target,
 * filter and state columns, the entity stores creation fields, receiver settings, and content in
 * text, raw and binary AST forms. EF Core builds the model from this once, so every change here
 * alters the table layout that all queries against this entity expect.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class InformationEntityConfig : IEntityTypeConfiguration<InformationEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public InformationEntityConfig(IDbTypeMapping mapping)
        {
            this._mapping = mapping;
        }

        /// <summary>
        /// Virtual so that a subclass can extend the mapping. A property with no IsRequired call
        /// follows EF Core's nullability convention for its CLR type.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<InformationEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "native_name", System.Data.DbType.String, 64, 0);
            // Here ApplyTime maps to apply_timing and is required. In the ControlEntity mapping,
            // the property of the same name maps to apply_time without IsRequired.
            entityType.Property(e => e.ApplyTime)
                .HasColumn(_mapping, "apply_timing", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            // TargetId and TargetMode are explicitly optional, so a record can be saved with no
            // target id or mode.
            entityType.Property(e => e.TargetId)
               .HasColumn(_mapping, "target_id", System.Data.DbType.Int32, 0, 0).IsRequired(false);
            entityType.Property(e => e.TargetMode)
                .HasColumn(_mapping, "target_mode", System.Data.DbType.Int32, 0, 0).IsRequired(false);
            entityType.Property(e => e.TargetName)
                .HasColumn(_mapping, "target_name", System.Data.DbType.String, 64, 0);
            entityType.Property(e => e.TargetNativeName)
                .HasColumn(_mapping, "target_native_name", System.Data.DbType.String, 64, 0);

            entityType.Property(e => e.Filter)
                .HasColumn(_mapping, "filter", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.RawFilter)
               .HasColumn(_mapping, "raw_filter", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", System.Data.DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            // CreateUser and CreateDate are required, and no default value is configured here, so
            // whatever the entity holds at save time is written.
            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", System.Data.DbType.Int32, 0, 0).IsRequired(true);
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", System.Data.DbType.DateTime, 0, 0).IsRequired(true);

            entityType.Property(e => e.Receiver)
                .HasColumn(_mapping, "receiver", System.Data.DbType.String, 1000, 0);
            entityType.Property(e => e.Content)
                .HasColumn(_mapping, "content", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.RawContent)
               .HasColumn(_mapping, "raw_content", System.Data.DbType.String, 4000, 0);
            entityType.Property(e => e.AllowReport)
                .HasColumn(_mapping, "is_allow_report", System.Data.DbType.Boolean, 0, 0).IsRequired(true);
            // AstFilter, AstQuery and AstContent are stored as Binary with 8000 as the first
            // numeric argument, alongside the String columns for filter and content.
            entityType.Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", System.Data.DbType.Binary, 8000, 0);
            entityType.Property(e => e.AstQuery)
               .HasColumn(_mapping, "ast_query", System.Data.DbType.Binary, 8000, 0);
            entityType.Property(e => e.ReceiverType)
               .HasColumn(_mapping, "receiver_type", System.Data.DbType.Int32, 0, 0);
            entityType.Property(e => e.OrgType)
               .HasColumn(_mapping, "department_type", System.Data.DbType.Int32, 0, 0);
            entityType.Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000, 0);
            entityType.Property(e => e.AstContent)
                .HasColumn(_mapping, "ast_content", System.Data.DbType.Binary, 8000, 0);

            // Columns is excluded from the model, so it is never loaded from or written to the
            // table.
            entityType.Ignore(e => e.Columns);

            // ValueGeneratedNever overrides EF Core's convention of a database-generated integer
            // key. Id must be set before SaveChanges, and adding two new entities with one Id
            // fails in the change tracker.
            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_information");
        }
    }
}
