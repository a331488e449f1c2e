/*
 * Maps the template entity onto the tb_sys_template table for EF Core. Each persisted property is
 * bound to a named column, a DbType and, for strings, a length, through the HasColumn extension
 * and the injected type mapping. Creator, Editor, Children and OperationType are excluded from the
 * model, so they live only in memory and are never read from or written to the table. Id is the
 * key and is never generated by the database. A global query filter drops rows whose IsDeleted is
 * true from every query on this entity unless the filter is bypassed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// TemplateEntity类的映射配置
    /// 表：tb_sys_template
    /// </summary>
    public class TemplateEntityConfig : IEntityTypeConfiguration<TemplateEntity>
    {
        /// <summary>
        /// Type mapping shared by every HasColumn call below. It is protected so that subclasses
        /// overriding Configure can reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        /// <summary>
        /// The mapping is stored as given and is used only when Configure runs during model
        /// building.
        /// </summary>
        public TemplateEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        /// <summary>
        /// Virtual so a derived configuration can adjust the mappings. Properties called with
        /// IsRequired() become non-nullable columns, IsRequired(false) marks them optional, and
        /// properties with neither keep EF Core's default for their type.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<TemplateEntity> entityType)
        {
            #region 库表:tb_sys_template;Entity:TemplateEntity

            // Property
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", System.Data.DbType.Int32).IsRequired();
            // The Type property is stored in a column named template_type, not type.
            entityType.Property(e => e.Type).HasColumn(_mapping, "template_type", System.Data.DbType.Int32).IsRequired();
            // The Name property maps to native_name with a length of 64. No IsRequired call is
            // made, so its nullability follows the property type.
            entityType.Property(e => e.Name).HasColumn(_mapping, "native_name", System.Data.DbType.String, 64);
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.MobileState).HasColumn(_mapping, "is_mobile_active", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.MobileIconId).HasColumn(_mapping, "mobile_icon_id", System.Data.DbType.Int32).IsRequired();
            // IsDeleted must be present on every row, because the query filter set further down
            // compares it with true to hide soft-deleted templates.
            entityType.Property(e => e.IsDeleted).HasColumn(_mapping, "is_deleted", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.Zero).HasColumn(_mapping, "is_zero", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.Version).HasColumn(_mapping, "version", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.LockFilter).HasColumn(_mapping, "lock_filter", System.Data.DbType.String, 4000);
            entityType.Property(e => e.RawLockFilter).HasColumn(_mapping, "raw_lock_filter", System.Data.DbType.String, 4000);
            // WorkMode, AddMode, ViewMode, EditMode and DisplayMode are explicitly optional. EF
            // Core accepts IsRequired(false) only on nullable property types, so these properties
            // must stay nullable, for example int?.
            entityType.Property(e => e.WorkMode).HasColumn(_mapping, "work_mode", System.Data.DbType.Int32).IsRequired(false);
            entityType.Property(e => e.AddMode).HasColumn(_mapping, "add_mode", System.Data.DbType.Int32).IsRequired(false);
            entityType.Property(e => e.ViewMode).HasColumn(_mapping, "view_mode", System.Data.DbType.Int32).IsRequired(false);
            entityType.Property(e => e.EditMode).HasColumn(_mapping, "edit_mode", System.Data.DbType.Int32).IsRequired(false);
            entityType.Property(e => e.DisplayMode).HasColumn(_mapping, "display_mode", System.Data.DbType.Int32).IsRequired(false);
            // The creator column is required while its date column is optional. The last-modified
            // pair below follows the same rule.
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", System.Data.DbType.DateTime).IsRequired(false);
            // LastModUser must always hold a value, even on a row that has never been edited after
            // creation.
            entityType.Property(e => e.LastModUser).HasColumn(_mapping, "last_modify_user", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.LastModDate).HasColumn(_mapping, "last_modify_date", System.Data.DbType.DateTime).IsRequired(false);
            entityType.Property(e => e.Hide).HasColumn(_mapping, "is_hide", System.Data.DbType.Boolean).IsRequired();
            // StrategyId gets no IsRequired call, so whether it may be null depends on the
            // property's declared type.
            entityType.Property(e => e.StrategyId).HasColumn(_mapping, "strategy_id", System.Data.DbType.Int32);
            // The row and column permission flags from here to DelColumn are all required
            // booleans.
            entityType.Property(e => e.AddRow).HasColumn(_mapping, "is_add_row", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.AddMultiRow).HasColumn(_mapping, "is_add_multi_row", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.AddColumn).HasColumn(_mapping, "is_add_col", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.AddMultiColumn).HasColumn(_mapping, "is_add_multi_col", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.DelRow).HasColumn(_mapping, "is_del_row", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.DelColumn).HasColumn(_mapping, "is_del_col", System.Data.DbType.Boolean).IsRequired();
            entityType.Property(e => e.ScrollBar).HasColumn(_mapping, "opt_scrollbar", System.Data.DbType.Int32).IsRequired();
            // PdfOption is an explicitly optional string with a length of 1000.
            entityType.Property(e => e.PdfOption).HasColumn(_mapping, "pdf_option", System.Data.DbType.String, 1000).IsRequired(false);
            entityType.Property(e => e.UploadMode).HasColumn(_mapping, "upload_mode", System.Data.DbType.Int32).IsRequired();
            entityType.Property(e => e.Compressable).HasColumn(_mapping, "compressable", System.Data.DbType.Boolean).IsRequired();
            // The mobile display, entry, subtitle and open-mode columns, and EnterOption after
            // them, rely on type-based nullability rather than IsRequired.
            entityType.Property(e => e.MobileDisplayMode).HasColumn(_mapping, "mobile_display_mode", System.Data.DbType.Int32);
            entityType.Property(e => e.MobileEntryMode).HasColumn(_mapping, "mobile_entry_mode", System.Data.DbType.Int32);
            entityType.Property(e => e.MobileSubtitle).HasColumn(_mapping, "mobile_subtitle", System.Data.DbType.String, 255);
            entityType.Property(e => e.MobileOpenMode).HasColumn(_mapping, "mobile_open_mode", System.Data.DbType.Int32);
            entityType.Property(e => e.EnterOption).HasColumn(_mapping, "opt_enter", System.Data.DbType.Int32);
            // t_sys_template->TB_SYS_USER 表数据字段父子关联属性映射
            entityType.Ignore(e => e.Creator);
            // t_sys_template->TB_SYS_USER 表数据字段父子关联属性映射
            entityType.Ignore(e => e.Editor);
            // children
            entityType.Ignore(e => e.Children);
            // 操作类型：Insert、Update、Delete，默认是Update。
            entityType.Ignore(e => e.OperationType);

            // Keys
            entityType.HasKey(e => e.Id);
            // Id is never generated by the database, so callers must assign a unique Id before
            // inserting. Because of the soft-delete filter, a lookup by Id also returns nothing
            // for a row marked deleted.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            // DefQuery

            // Table is not soft deleted
            entityType.HasQueryFilter(e => e.IsDeleted != true);

            /* 映射表和实体类在名称上不一致,必须设置表name为：tb_sys_template */
            entityType.ToTable("tb_sys_template");

            #endregion
        }
    }
}
