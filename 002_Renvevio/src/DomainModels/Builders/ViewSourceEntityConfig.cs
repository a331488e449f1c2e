/*
 * Maps ViewSourceEntity onto tb_sys_view_source, with types passed through the injected
 * IDbTypeMapping. The columns are the required Int32 Id, Owner and TableId plus the table_name and
 * native_name strings. Unlike the combine-view source, this table stores no filter columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewSourceEntityConfig : IEntityTypeConfiguration<ViewSourceEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ViewSourceEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewSourceEntity> entityType)
        {
            // Build column mappings
            entityType
                .Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            // TableId is required, but no relationship to a table entity is configured, so EF
            // neither enforces nor loads one.
            entityType
                .Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.TableName)
                .HasColumn(_mapping, "table_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.NativeName)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // Id is the key and is never generated, so every row needs an Id assigned by the
            // application.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_view_source");
        }
    }
}
