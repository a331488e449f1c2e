/*
 * Maps LinkServerObjectColumns onto tb_sys_link_object_column. The configured columns are Id,
 * Owner, ColumnName and Type, and Id and Owner are required. The other listed properties are
 * excluded with Ignore, so they are never read from or written to this table. Id is
 * caller-assigned.
 */
using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class LinkServerObjectColumnsConfig : IEntityTypeConfiguration<LinkServerObjectColumns>
    {
        protected readonly IDbTypeMapping _mapping;

        public LinkServerObjectColumnsConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<LinkServerObjectColumns> entityType)
        {
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();

            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();


            entityType.Property(e => e.ColumnName)
                .HasColumn(_mapping, "column_name", DbType.String, 64);
            // Type is stored in base_type as AnsiString, which is non-Unicode, unlike the Unicode
            // String columns elsewhere.
            entityType.Property(e => e.Type)
               .HasColumn(_mapping, "base_type", DbType.AnsiString, 32);

            // Ignored properties keep whatever values the code sets in memory. After a load from
            // this table they hold their defaults.
            entityType.Ignore(e => e.State);
            entityType.Ignore(e => e.DataType);
            entityType.Ignore(e => e.TableCatalog);
            entityType.Ignore(e => e.TableSchema);
            entityType.Ignore(e => e.Name);
            entityType.Ignore(e => e.DataLength);
            entityType.Ignore(e => e.Precision);
            entityType.Ignore(e => e.Scale);

            entityType.HasKey(e => e.Id);
            entityType.Property(e => e.Id).ValueGeneratedNever();
            entityType.ToTable("tb_sys_link_object_column");
        }
    }
}
