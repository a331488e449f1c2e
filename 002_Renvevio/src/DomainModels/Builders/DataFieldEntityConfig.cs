/*
 * Maps DataFieldEntity onto the tb_sys_template_field table in the Entity Framework Core model.
 * Configure goes through each persisted property. For each one it hands the injected
 * IDbTypeMapping, a column name, a DbType, a length and a scale to the HasColumn extension. It
 * then marks some properties required, leaves a few out of the model, and finally sets the key, a
 * query filter and the table name. These settings apply to the model as a whole, so they shape
 * every query and save of this entity rather than being evaluated per call.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ValueGeneration;


namespace Renvevio.DomainModels.Builders
{
    public class DataFieldEntityConfig : IEntityTypeConfiguration<DataFieldEntity>
    {
        /// <summary>
        /// Passed into every HasColumn call below. It is protected so that a subclass overriding
        /// Configure can map further columns through the same mapping.
        /// </summary>
        protected readonly Renvevio.Infrastructure.IDbTypeMapping _mapping;

        /// <summary>
        /// No null check is made, so whatever is passed here reaches every HasColumn call in
        /// Configure.
        /// </summary>
        public DataFieldEntityConfig(Renvevio.Infrastructure.IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        /// <summary>
        /// Virtual, so a derived configuration can extend this mapping. An override that skips
        /// base.Configure also loses the key, the query filter and the table name set at the end.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<DataFieldEntity> entityType)
        {
            // IsRequired(true) makes the property non-nullable in the model. In this file it is
            // applied to Id, Owner, BaseType, PrimaryKey, Visible, Seq, OrderBy and the two phone
            // flags.
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0).IsRequired(true);

            // In this file, text columns pass 64 or 1024 as the length argument, while numeric,
            // boolean and date columns pass 0.
            entityType.Property(e => e.Column).HasColumn(_mapping, "column_name", DbType.String, 64, 0);

            entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType.Property(e => e.NormalizedId).HasColumn(_mapping, "normalized_id", DbType.Int32, 0, 0);

            entityType.Property(e => e.NormalizedName).HasColumn(_mapping, "normalized_name", DbType.String, 64, 0);

            entityType.Property(e => e.DbType).HasColumn(_mapping, "db_type", DbType.Int32, 0, 0);

            entityType.Property(e => e.FieldLength).HasColumn(_mapping, "field_length", DbType.Int32, 0, 0);

            entityType.Property(e => e.Scale).HasColumn(_mapping, "field_scale", DbType.Int32, 0, 0);

            entityType.Property(e => e.DispScale).HasColumn(_mapping, "disp_scale", DbType.Int32, 0, 0);

            entityType.Property(e => e.DataOption).HasColumn(_mapping, "data_option", DbType.Int32, 0, 0);

            // Precision has no column, so it is neither read nor written. A value set on it does
            // not survive a save and reload.
            entityType.Ignore(e => e.Precision);
            
            entityType.Property(e => e.DbAccess).HasColumn(_mapping, "db_access", DbType.Int32, 0, 0);

            entityType.Property(e => e.DbOption).HasColumn(_mapping, "db_option", DbType.Int32, 0, 0);


            entityType.Property(e => e.SheetName).HasColumn(_mapping, "sheet_name", DbType.String, 64, 0);

            entityType.Property(e => e.AreaAlias).HasColumn(_mapping, "field_area_name", DbType.String, 64, 0);

            entityType.Property(e => e.FieldRange).HasColumn(_mapping, "field_area", DbType.String, 64, 0);

            entityType.Property(e => e.BaseType).HasColumn(_mapping, "base_type", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.DataType).HasColumn(_mapping, "data_type", DbType.Int32, 0, 0);

            // SpecId gets a length of 1024 rather than the 64 used for most text, as do the two
            // formula columns further down.
            entityType.Property(e => e.SpecId).HasColumn(_mapping, "spec_id", DbType.String, 1024, 0);

            entityType.Property(e => e.SpecType).HasColumn(_mapping, "spec_type", DbType.Int32, 0, 0);

            entityType.Property(e => e.CondId).HasColumn(_mapping, "cond_id", DbType.Int32, 0, 0);

            
            entityType.Property(e => e.PrimaryKey).HasColumn(_mapping, "is_primary", DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.LocalPrimary).HasColumn(_mapping, "is_local_primary", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Unique).HasColumn(_mapping, "is_unique", DbType.Boolean, 0, 0);

            entityType.Property(e => e.LocalUnique).HasColumn(_mapping, "is_local_unique", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Required).HasColumn(_mapping, "is_required", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Hide).HasColumn(_mapping, "is_hide", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Visible).HasColumn(_mapping, "is_visible", DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.Copyable).HasColumn(_mapping, "is_copy", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Editable).HasColumn(_mapping, "is_edit", DbType.Boolean, 0, 0);

            entityType.Property(e => e.EditInfo).HasColumn(_mapping, "edit_info", DbType.String, 64, 0);

            entityType.Property(e => e.ValidateInfo).HasColumn(_mapping, "validate_info", DbType.String, 64, 0);

            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.OrderBy).HasColumn(_mapping, "sort_order", DbType.Int32, 0, 0).IsRequired(true);

            entityType.Property(e => e.Query).HasColumn(_mapping, "is_query", DbType.Boolean, 0, 0);

            entityType.Property(e => e.ExtType).HasColumn(_mapping, "extend_type", DbType.Int32, 0, 0);

            entityType.Property(e => e.ShowDateTime).HasColumn(_mapping, "is_show_datetime", DbType.Boolean, 0, 0);

            entityType.Property(e => e.AutoMerge).HasColumn(_mapping, "merge_priority", DbType.Int32, 0, 0);

            entityType.Property(e => e.PhonePageHide).HasColumn(_mapping, "is_phone_enable", DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.PhonePreviewHide).HasColumn(_mapping, "is_phone_preview", DbType.Boolean, 0, 0).IsRequired(true);

            entityType.Property(e => e.ExcelFormula).HasColumn(_mapping, "excel_formula", DbType.String, 1024, 0);

            entityType.Property(e => e.RawExcelFormula).HasColumn(_mapping, "raw_excel_formula", DbType.String, 1024, 0);

            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32, 0, 0);

            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0);

            // SpecName, Link and RowState are likewise left out of the model and exist only in
            // memory on the entity.
            entityType.Ignore(e => e.SpecName);
            entityType.Ignore(e => e.Link); 
               
            entityType.Ignore(e => e.RowState);

            entityType.HasKey(e => e.Id);
            // Global filter: every LINQ query on this entity returns only rows whose NormalizedId
            // equals 0. Rows with any other value stay hidden unless the query calls
            // IgnoreQueryFilters.
            entityType.HasQueryFilter(e => e.NormalizedId == 0);
            // With generation turned off, EF Core inserts whatever Id the caller assigned. Two new
            // fields left at the default 0 would share a key, and EF Core refuses to track two
            // added entities with the same key.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_field");
        }
    }
}
