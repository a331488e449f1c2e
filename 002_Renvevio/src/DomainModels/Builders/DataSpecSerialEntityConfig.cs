/*
 * Maps the serial definition entity onto tb_sys_dataspec_serial. Name, prefix, reuse flag and
 * type, activity and advanced flags, sequence length and start, system and date types, creator and
 * creation date each get a column and DbType through HasColumn and the shared IDbTypeMapping.
 * Owner, Creator, Rules and SpecId stay out of the model, so loading an entity leaves them
 * untouched and saving ignores them. Id is an application-assigned key.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Update.Internal;

namespace Renvevio.DomainModels.Builders
{
    public class DataSpecSerialEntityConfig : IEntityTypeConfiguration<DataSpecSerialEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecSerialEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecSerialEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "serial_name", DbType.String, 64, 0);

             // Boolean columns are mapped with DbType.Boolean and marked required, so every row
             // must hold true or false.
             entityType.Property(e => e.IsSaveActive)
                .HasColumn(_mapping, "is_save_active", DbType.Boolean, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Reuse)
                .HasColumn(_mapping, "is_reuse", DbType.Boolean, 0, 0)
                .IsRequired();

            entityType.Property(e => e.ReuseType)
                .HasColumn(_mapping, "reuse_type", DbType.Int32, 0, 0)
                .IsRequired();

            // State maps to is_active while IsSaveActive maps to is_save_active. Property names
            // differ from column names, so LINQ queries must use the property names.
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Advanced)
                .HasColumn(_mapping, "is_advanced", DbType.Boolean, 0, 0)
                .IsRequired();

            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.Prefix)
                .HasColumn(_mapping, "serial_prefix", DbType.String, 64, 0);

            // SystemType and DateType are optional, which EF Core only accepts if both are
            // nullable CLR types. SeqLength and SeqStart below are required.
            entityType.Property(e => e.SystemType)
                .HasColumn(_mapping, "system_type", DbType.Int32, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.DateType)
                .HasColumn(_mapping, "date_type", DbType.Int32, 0, 0)
                .IsRequired(false);

            entityType.Property(e => e.SeqLength)
                .HasColumn(_mapping, "seq_length", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.SeqStart)
                .HasColumn(_mapping, "seq_start", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Ignore(e => e.Owner);

            entityType.Ignore(e => e.Creator);

            // Rules is ignored, so EF Core neither loads nor saves it as a relationship of this
            // entity.
            entityType.Ignore(e => e.Rules);

            entityType.Ignore(e => e.SpecId);

            entityType.HasKey(e => e.Id);

            // The key is supplied by the caller because EF Core's default store-generated int key
            // is switched off.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            
            entityType.ToTable("tb_sys_dataspec_serial");
        }

    }
}
