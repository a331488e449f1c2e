/*
 * Maps log records onto tb_sys_log, with column types resolved through the injected
 * IDbTypeMapping. Each record stores who, when, where, what and why, plus the type, id and name of
 * a referenced object. Unlike the other entities here, the key is a string that EF Core fills in
 * when the record is added.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Defines the binded entity model information.
    /// </summary>
    public class LogEntityConfig : IEntityTypeConfiguration<LogEntity>
    {
        protected readonly IDbTypeMapping _mapping;
        public LogEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LogEntity> entityType)
        {
            //------ property -----
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.AnsiString, 36);
            entityType.Property(e => e.UserId)
                .HasColumn(_mapping, "log_who", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.UserName)
                .HasColumn(_mapping, "log_who_name", DbType.String, 64);
            entityType.Property(e => e.LogDateTime)
                .HasColumn(_mapping, "log_when", DbType.DateTime)
                .IsRequired();
            entityType.Property(e => e.Address)
                .HasColumn(_mapping, "log_where", DbType.String, 64);
            entityType.Property(e => e.Operation)
                .HasColumn(_mapping, "log_what", DbType.String, 1024);
            entityType.Property(e => e.Description)
                .HasColumn(_mapping, "log_why", DbType.String, 4000);
            entityType.Property(e => e.ObjectType)
                .HasColumn(_mapping, "ref_type", DbType.Int32)
                .IsRequired();
            // The referenced object is identified by the ref_type and ref_id pair, which are both
            // required integers. ref_name is an optional label of up to 64 characters.
            entityType.Property(e => e.ObjectId)
                .HasColumn(_mapping, "ref_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.ObjectName)
                .HasColumn(_mapping, "ref_name", DbType.String, 64);

            //------ key ----------
            entityType.HasKey(e => e.Id);
            // When an entity is added with Id still at its default value, a
            // SequentialGuidStringGenerator supplies it. Because Id is the key, the column is
            // non-nullable even though it is not marked IsRequired.
            entityType.Property(e => e.Id).ValueGeneratedOnAdd()
                .HasValueGenerator<SequentialGuidStringGenerator>();

            // table
            entityType.ToTable("tb_sys_log");
        }
    }
}
