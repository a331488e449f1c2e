/*
 * Maps the top-level ViewEntity onto tb_sys_view. The mapped columns cover its names, its filter
 * in text and binary form, the distinct and reserve flags, the referenced fields, owner, type, and
 * creation user and date. Eight members are ignored, including Columns, Sources, Relations,
 * DataSheets and DataTable, so EF Core neither loads nor saves them. Id is the primary key and is
 * assigned by the application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Data;
using System.Linq;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class ViewEntityConfig : IEntityTypeConfiguration<ViewEntity>
    {
        protected readonly IDbTypeMapping _mapping;

        public ViewEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<ViewEntity> entityType)
        {
            // Build column mappings
            entityType
                .Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Name)
                .HasColumn(_mapping, "view_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.NativeName)
                .HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType
                .Property(e => e.Filter)
                .HasColumn(_mapping, "filter", DbType.String, 4000, 0);

            entityType
                .Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", DbType.String, 4000, 0);

            entityType
                .Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", DbType.Binary, 8000, 0);

            // Both flags are required Boolean columns, so a saved view always carries a value for
            // each.
            entityType
                .Property(e => e.Distinct)
                .HasColumn(_mapping, "is_distinct", DbType.Boolean, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.Reserve)
                .HasColumn(_mapping, "is_reserve", DbType.Boolean, 0, 0)
                .IsRequired(true);

            entityType
                .Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", DbType.String, 1000, 0);

            // Unlike the owner_id columns of the view field and source tables, owner_id and type
            // here have no IsRequired call, so whether they accept null follows the property
            // types.
            entityType
                .Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0);

            entityType
                .Property(e => e.Type)
                .HasColumn(_mapping, "type", DbType.Int32, 0, 0);

            entityType
                .Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", DbType.Int32, 0, 0)
                .IsRequired(true);

            // create_user is required, while create_date is explicitly marked optional.
            entityType
                .Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0)
                .IsRequired(false);

            // Ignore Fields
            entityType.Ignore(e => e.FromExpression);
            entityType.Ignore(e => e.Creator);
            entityType.Ignore(e => e.Columns);
            entityType.Ignore(e => e.Sources);
            entityType.Ignore(e => e.Relations);
            // TemplateId is ignored, so it gets no column in tb_sys_view even though it sits among
            // the scalar members.
            entityType.Ignore(e => e.TemplateId);
            entityType.Ignore(e => e.DataSheets);
            entityType.Ignore(e => e.DataTable);

            // Build related entity
            entityType
                .HasKey(e => e.Id);

            // Id is never generated, so the caller must set it before saving a new view.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType
                .ToTable("tb_sys_view");
        }
    }
}
