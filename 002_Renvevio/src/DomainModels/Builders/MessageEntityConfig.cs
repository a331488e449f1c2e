/*
 * Maps MessageEntity onto the tb_sys_message table for Entity Framework Core. Each persisted
 * property gets its column name, DbType and, for text, a size through HasColumn and the injected
 * IDbTypeMapping. Four display properties are left out of the model, and Id becomes a string key
 * that EF fills on insert.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Used for configuring EF.
    /// </summary>
    public class MessageEntityConfig
        : IEntityTypeConfiguration<MessageEntity>
    {
        /// <summary>
        /// Passed to every HasColumn call. It is protected, so a subclass overriding Configure can
        /// reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public MessageEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<MessageEntity> entityType)
        {
            // Non-Unicode text of length 36, the size of a GUID in hyphenated text form (32 hex
            // digits plus four hyphens).
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.AnsiString, 36);
            entityType.Property(e => e.Sender)
                .HasColumn(_mapping, "sender", DbType.Int32);
            entityType.Property(e => e.Receiver)
                .HasColumn(_mapping, "receiver", DbType.Int32);
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "type", DbType.Int32);
            entityType.Property(e => e.Status)
                .HasColumn(_mapping, "status", DbType.Int32);
            entityType.Property(e => e.SendTime)
                .HasColumn(_mapping, "send_time", DbType.DateTime);
            entityType.Property(e => e.TemplateId)
                .HasColumn(_mapping, "template_id", DbType.Int32);
            entityType.Property(e => e.RecordId)
                .HasColumn(_mapping, "record_id", DbType.Int32);
            entityType.Property(e => e.Content)
                .HasColumn(_mapping, "content", DbType.String, 2000);
            entityType.Property(e => e.Expression)
                .HasColumn(_mapping, "expression", DbType.String, 4000);
            entityType.Property(e => e.SendFlag)
                .HasColumn(_mapping, "send_flag", DbType.Int32);
            entityType.Property(e => e.InformationId)
                .HasColumn(_mapping, "information_id", DbType.Int32);
            // This is the only property here that is explicitly optional, so target_mode accepts
            // NULL. The others follow EF's nullability convention for their CLR types.
            entityType.Property(e => e.TargetMode)
                .HasColumn(_mapping, "target_mode", DbType.Int32)
                .IsRequired(false)
                ;
            // Same length as Id, but DbType.String, so it is stored as Unicode text.
            entityType.Property(e => e.TaskId)
                .HasColumn(_mapping, "task_id", DbType.String, 36);
            // Ignored properties are not in the EF model and are never read from or written to the
            // table.
            entityType.Ignore(e => e.SenderName);
            entityType.Ignore(e => e.TemplateName);
            entityType.Ignore(e => e.TriggerTemplateId);
            entityType.Ignore(e => e.TriggerTemplateName);

            entityType.HasKey(e => e.Id);
            // This adds to the Id setup above. When an entity is added with Id still at its CLR
            // default, EF fills it from SequentialGuidStringGenerator.
            entityType.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasValueGenerator<SequentialGuidStringGenerator>()
                ;
            entityType.ToTable("tb_sys_message");
        }
    }
}
