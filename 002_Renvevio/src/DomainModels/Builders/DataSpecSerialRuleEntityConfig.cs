/*
 * Maps the serial rule entity onto tb_sys_dataspec_serial_rule. Each rule stores an owner id, a
 * rule type and value, a sequence length, number and date types and a Seq, all written through
 * HasColumn with the shared IDbTypeMapping. Every column except rule_value is required, and Id is
 * supplied by the application.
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
    public class DataSpecSerialRuleEntityConfig : IEntityTypeConfiguration<DataSpecSerialRuleEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecSerialRuleEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecSerialRuleEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired();

            // Type maps to rule_type here, while the score, serial and summary configurations
            // store their Type under base_type. The column name therefore cannot be inferred from
            // the property name.
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "rule_type", DbType.Int32, 0, 0)
                .IsRequired();

            // rule_value is the only optional column. It is a Unicode string with 64 passed to
            // HasColumn.
            entityType.Property(e => e.Value)
                .HasColumn(_mapping, "rule_value", DbType.String, 64, 0);

            entityType.Property(e => e.SeqLength)
                .HasColumn(_mapping, "seq_length", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.NumberType)
                .HasColumn(_mapping, "number_type", DbType.Int32, 0, 0)
                .IsRequired();

            // DateType is required here, although the serial configuration marks its DateType
            // optional, so every rule row must hold a value.
            entityType.Property(e => e.DateType)
                .HasColumn(_mapping, "date_type", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.HasKey(e => e.Id);

            // This turns off EF Core's default store generation for the int key. Two rules
            // inserted with the same Id collide on the primary key.
            entityType.Property(e => e.Id).ValueGeneratedNever();
            
            entityType.ToTable("tb_sys_dataspec_serial_rule");
        }

    }
}
