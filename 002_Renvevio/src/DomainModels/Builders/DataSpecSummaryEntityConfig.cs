/*
 * Maps the summary entity onto tb_sys_dataspec_summary. Id, Type, SpecId, Name and Seq become
 * columns through HasColumn and the injected IDbTypeMapping, and Id is a primary key the
 * application assigns.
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
    public class DataSpecSummaryEntityConfig : IEntityTypeConfiguration<DataSpecSummaryEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public DataSpecSummaryEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<DataSpecSummaryEntity> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired();

            // SpecId is a required mapped column here, whereas the score and serial configurations
            // ignore their SpecId.
            entityType.Property(e => e.SpecId)
                .HasColumn(_mapping, "spec_id", DbType.Int32, 0, 0)
                .IsRequired();

            // spec_name is non-Unicode (AnsiString) and optional. It passes 100 where the Unicode
            // name columns elsewhere pass 64.
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "spec_name", DbType.AnsiString, 100, 0);

            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired();

            entityType.HasKey(e => e.Id);

            // Without this, EF Core convention would make the int key store-generated.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_dataspec_summary");
        }

    }
}
