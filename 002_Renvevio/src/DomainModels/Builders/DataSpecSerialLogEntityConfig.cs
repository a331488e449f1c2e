/*
 * Maps the serial log entity onto tb_sys_dataspec_serial_log. It stores an owner id, a current
 * number, a periodic code, creation and update times, a version and an active flag. Unlike the
 * int-keyed configurations here, the key is a 36-character non-Unicode string filled in on insert
 * by SequentialGuidStringGenerator.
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
    public class DataSpecSerialLogEntityConfig : IEntityTypeConfiguration<DataSpecSerialLogEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecSerialLogEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecSerialLogEntity> entityType)
        {
            // This has no IsRequired call, but EF Core makes primary-key properties non-nullable
            // once HasKey runs below. 36 is the length of a GUID in its hyphenated text form.
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.AnsiString, 36, 0);

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.CurrentNo)
                .HasColumn(_mapping, "current_no", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.PeriodicCode)
                .HasColumn(_mapping, "periodic_code", DbType.AnsiString, 512, 0);

            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0)
                .IsRequired(false);

            // UpdateTime uses DbType.DateTime2, which has a wider range and finer fractional
            // seconds than create_date's DateTime. It is required, while CreateDate may be null.
            entityType.Property(e => e.UpdateTime)
                .HasColumn(_mapping, "update_time", DbType.DateTime2, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Version)
                .HasColumn(_mapping, "update_version", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean, 0, 0)
                .IsRequired();

            entityType.HasKey(e => e.Id);
            // ValueGeneratedOnAdd makes EF Core call the generator when an added entity's Id still
            // holds its default, which is null for a string. Callers may leave Id unset, and a
            // value they set is kept.
            entityType.Property(e => e.Id)
                .HasValueGenerator(typeof(SequentialGuidStringGenerator)).ValueGeneratedOnAdd();

            entityType.ToTable("tb_sys_dataspec_serial_log");
        }
    }
}
