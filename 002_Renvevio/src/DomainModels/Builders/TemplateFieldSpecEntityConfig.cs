/*
 * Maps the template field spec entity onto the tb_sys_template_field_spec table for Entity
 * Framework Core. Each property is bound to a named column through the HasColumn extension, which
 * receives the injected IDbTypeMapping, a DbType and, for strings and binaries, a length. Some
 * members are excluded from the table, and a three-part key is declared. Configure runs when this
 * configuration is applied during model building.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    public class TemplateFieldSpecEntityConfig : IEntityTypeConfiguration<TemplateFieldSpecEntity>
    {
        /// <summary>
        /// Used by every HasColumn call; it is protected so a subclass that overrides the virtual
        /// Configure can reuse it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public TemplateFieldSpecEntityConfig(IDbTypeMapping mapping) { _mapping = mapping; }

        public virtual void Configure(EntityTypeBuilder<TemplateFieldSpecEntity> entityType)
        {
            #region 属性映射
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32);
            entityType.Property(e => e.TemplateId).HasColumn(_mapping, "template_id", System.Data.DbType.Int32);
            entityType.Property(e => e.TableId).HasColumn(_mapping, "table_id", System.Data.DbType.Int32);
            entityType.Property(e => e.SpecId).HasColumn(_mapping, "spec_id", System.Data.DbType.Int32);
            entityType.Property(e => e.SpecIdMapping).HasColumn(_mapping, "spec_mapping_id", System.Data.DbType.String, 4000);
            entityType.Property(e => e.SpecDisplay).HasColumn(_mapping, "spec_display", System.Data.DbType.String, 4000);
            entityType.Property(e => e.Single).HasColumn(_mapping, "is_single", System.Data.DbType.Boolean);
            entityType.Property(e => e.Cache).HasColumn(_mapping, "is_cache", System.Data.DbType.Boolean);
            entityType.Property(e => e.SpecType).HasColumn(_mapping, "spec_type", System.Data.DbType.Int32);
            entityType.Property(e => e.SpecFilter).HasColumn(_mapping, "spec_filter", System.Data.DbType.String, 4000);
            // From here the filter, field-list and execution columns call IsRequired(false), so
            // rows may leave them null; properties without that call keep the nullability EF
            // infers from their CLR types.
            entityType.Property(e => e.SpecRawFilter).HasColumn(_mapping, "spec_raw_filter", System.Data.DbType.String, 4000).IsRequired(false);
            entityType.Property(e => e.SpecAstFilter).HasColumn(_mapping, "spec_ast_filter", System.Data.DbType.Binary, 8000).IsRequired(false);
            entityType.Property(e => e.InputFields).HasColumn(_mapping, "input_field", System.Data.DbType.String, 1000).IsRequired(false);
            entityType.Property(e => e.ReferenceFields).HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000).IsRequired(false);
            entityType.Property(e => e.UniqueFields).HasColumn(_mapping, "unique_field", System.Data.DbType.String, 1000);
            entityType.Property(e => e.FailTextId).HasColumn(_mapping, "fail_textid", System.Data.DbType.Int32).IsRequired(false);
            entityType.Property(e => e.ExeCondition).HasColumn(_mapping, "exe_condition", System.Data.DbType.String, 4000).IsRequired(false);
            entityType.Property(e => e.ExeExpression).HasColumn(_mapping, "exe_expression", System.Data.DbType.String, 4000).IsRequired(false);
            entityType.Property(e => e.ExeParam).HasColumn(_mapping, "exe_param", System.Data.DbType.String, 1000).IsRequired(false);
            entityType.Property(e => e.ExeAst).HasColumn(_mapping, "exe_ast", System.Data.DbType.Binary, 8000).IsRequired(false);

            // Ignored members get no column and are neither saved nor loaded, so their values do
            // not survive a save-and-reload round trip.
            entityType.Ignore(e => e.FailText);
            entityType.Ignore(e => e.Mapping);
            entityType.Ignore(e => e.Sources);
            entityType.Ignore(e => e.SpecFilterObject);
            entityType.Ignore(e => e.SpecConditonObject);
            #endregion

            // The key combines Id, SpecId and SpecType, so one Id may appear on several rows when
            // the spec or type differs; for example, (5, 10, 1) and (5, 11, 1) can coexist. Id is
            // never database-generated, so callers set it before insert.
            entityType.HasKey(e => new { e.Id, e.SpecId, e.SpecType });
            entityType.Property(e => e.Id).ValueGeneratedNever();

            entityType.ToTable("tb_sys_template_field_spec");
        }
    }
}
