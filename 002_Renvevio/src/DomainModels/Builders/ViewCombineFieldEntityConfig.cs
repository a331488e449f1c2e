/*
 * Tells EF Core how ViewCombineFieldEntity rows map to tb_sys_combine_view_field. Six properties
 * get named columns, with DbTypes passed through the injected IDbTypeMapping. Column and RowState
 * stay out of the model, and Id is a primary key that the application assigns. Configure is
 * virtual, so a subclass can override it and reuse the protected _mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using System.Linq;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewCombineFieldEntityConfig : IEntityTypeConfiguration<ViewCombineFieldEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        /// <summary>
        /// There is no parameterless constructor, so this configuration has to be created with a
        /// mapping and handed to ApplyConfiguration.
        /// </summary>
        public ViewCombineFieldEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewCombineFieldEntity> entityType)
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

            // field_name is declared AnsiString here, while the other view configurations declare
            // their field_name columns as String.
            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "field_name", DbType.AnsiString, 64, 0);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "base_type", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32, 0, 0)
                .IsRequired(true);

            // sort_order is the only column marked optional; Id, Owner, Type and Seq are all
            // required.
            entityType
                .Property(e => e.OrderBy)
                .HasColumn(_mapping, "sort_order", DbType.Int32, 0, 0)
                .IsRequired(false);

            //// Ignore Fields
            entityType.Ignore(e => e.Column);
            // EF neither reads nor writes ignored properties, so no columns are expected for them.
            entityType.Ignore(e => e.RowState);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            entityType
                .Property(e => e.Id)
                .ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_combine_view_field");
        }
    }
}
