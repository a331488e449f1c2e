/*
 * Maps ViewCombineSourceEntity onto tb_sys_combine_view_source, with every column typed through
 * the injected IDbTypeMapping. Id, Owner and TableId are required Int32 columns, the table names
 * and filter text are strings, and ast_filter is binary. No property is ignored, so EF Core adds
 * any further mappable property of the entity by convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewCombineSourceEntityConfig : IEntityTypeConfiguration<ViewCombineSourceEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ViewCombineSourceEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewCombineSourceEntity> entityType)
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

            entityType
                .Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.NativeName)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.TableName)
                .HasColumn(_mapping, "table_name", DbType.String, 64, 0);

            // The filter is stored as filter and raw_filter text plus ast_filter binary, the same
            // three-part layout the fill and field configurations use for expressions.
            entityType
                .Property(e => e.Filter)
                .HasColumn(_mapping, "filter", DbType.String, 4000, 0);

            entityType
                .Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", DbType.String, 4000, 0);

            entityType
                .Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", DbType.Binary, 8000, 0);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // The application supplies Id; EF never asks the database for a value.
            entityType
                .Property(e => e.Id)
                .ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_combine_view_source");
        }
    }
}
