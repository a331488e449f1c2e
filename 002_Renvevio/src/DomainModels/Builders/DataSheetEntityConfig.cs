/*
 * Maps DataSheetEntity onto tb_sys_template_table in the Entity Framework Core model. Each
 * persisted property gets a column name, DbType, length and scale through the HasColumn extension
 * together with the injected IDbTypeMapping, and MappingName is kept out of the model. The key
 * takes caller-supplied values. A query filter drops rows flagged in is_delete, so ordinary
 * queries on this entity never return them.
 */
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ValueGeneration;

namespace Renvevio.DomainModels.Builders
{
    public class DataSheetEntityConfig : IEntityTypeConfiguration<DataSheetEntity>
    {
        /// <summary>
        /// Handed to every HasColumn call and kept protected so that overrides of Configure can
        /// reuse it.
        /// </summary>
        protected readonly Renvevio.Infrastructure.IDbTypeMapping _mapping;

        public DataSheetEntityConfig(Renvevio.Infrastructure.IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        /// <summary>
        /// No property here is marked required with IsRequired. Id still ends up non-nullable,
        /// because EF Core treats primary key properties as required.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<DataSheetEntity> entityType)
        {
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", DbType.Int32, 0, 0);

            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", DbType.Int32, 0, 0);

            entityType.Property(e => e.TableName).HasColumn(_mapping, "table_name", DbType.String, 64, 0);

            entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", DbType.String, 64, 0);

            entityType.Property(e => e.NormalizedName).HasColumn(_mapping, "normalized_name", DbType.String, 64, 0);

            entityType.Property(e => e.Type).HasColumn(_mapping, "table_type", DbType.Int32, 0, 0);

            // MappingName has no column, so it is never loaded from or saved to the table.
            entityType.Ignore(e => e.MappingName);

            entityType.Property(e => e.SheetName).HasColumn(_mapping, "sheet_name", DbType.String, 64, 0);

            entityType.Property(e => e.Hide).HasColumn(_mapping, "is_hide", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Created).HasColumn(_mapping, "is_created", DbType.Boolean, 0, 0);

            entityType.Property(e => e.ExtType).HasColumn(_mapping, "extend_type", DbType.Int32, 0, 0);

            entityType.Property(e => e.LeftMargin).HasColumn(_mapping, "left_margin", DbType.Int32, 0, 0);

            entityType.Property(e => e.RightExt).HasColumn(_mapping, "is_right_extend", DbType.Boolean, 0, 0);

            entityType.Property(e => e.TopMargin).HasColumn(_mapping, "top_margin", DbType.Int32, 0, 0);

            entityType.Property(e => e.BottomExt).HasColumn(_mapping, "is_bottom_extend", DbType.Boolean, 0, 0);

            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", DbType.Int32, 0, 0);

            entityType.Property(e => e.TableRange).HasColumn(_mapping, "table_area", DbType.String, 64, 0);

            entityType.Property(e => e.AreaAlias).HasColumn(_mapping, "table_area_name", DbType.String, 64, 0);

            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", DbType.Boolean, 0, 0);

            entityType.Property(e => e.IsDeleted).HasColumn(_mapping, "is_delete", DbType.Boolean, 0, 0);

            entityType.Property(e => e.IntervalActive).HasColumn(_mapping, "is_interval_active", DbType.Boolean, 0, 0);

            // IntervalColor is the only AnsiString column in this configuration; every other text
            // column uses DbType.String.
            entityType.Property(e => e.IntervalColor).HasColumn(_mapping, "interval_color", DbType.AnsiString, 64, 0);

            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", DbType.Int32, 0, 0);

            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", DbType.DateTime, 0, 0);

            entityType.Property(e => e.ValidateOption).HasColumn(_mapping, "validate_option", DbType.Int32, 0, 0);




            entityType.HasKey(e => e.Id);

            // Callers must assign Id before adding a sheet, since EF Core will not generate one.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_table");

            // Only rows whose IsDeleted is true are excluded. Because the test is written as !=
            // true, a null is_delete still passes the filter if the property allows null.
            entityType.HasQueryFilter(e => e.IsDeleted != true);

        }
    }
}
