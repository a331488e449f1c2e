/*
 * Maps QueryFormulaEntity onto tb_sys_query_formula for Entity Framework Core. Configure registers
 * each persisted property through HasColumn, passing the injected IDbTypeMapping, the column name,
 * the DbType and, for text and binary columns, a size. Most numeric and boolean settings are
 * marked required. FirstKey, SecondKey, ThirdKey and WorkFlowId are explicitly optional. Columns,
 * Sources and Relations are kept out of the model. Id is a primary key that EF never generates, so
 * the value set on the entity is the one inserted.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// Used for configuring EF.
    /// </summary>
    public class QueryFormulaEntityConfig
        : IEntityTypeConfiguration<QueryFormulaEntity>
    {
        /// <summary>
        /// Passed to every HasColumn call. It is protected so an overriding Configure in a subclass
        /// can use it.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        public QueryFormulaEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }

        public virtual void Configure(EntityTypeBuilder<QueryFormulaEntity> entityType)
        {
            // Required. With ValueGeneratedNever below, whatever value the entity holds is
            // written, including the CLR default if it was left unset.
            entityType.Property(e => e.Id)
                .HasColumn(_mapping, "id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Owner)
                .HasColumn(_mapping, "owner_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Type)
                .HasColumn(_mapping, "formula_type", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Name)
                .HasColumn(_mapping, "formula_name", DbType.String, 64);
            // Several property names differ from their columns: State maps to is_active,
            // ShowFirstN to is_show_topn and Mobile to is_applied_mobile. Raw SQL against this
            // table must use the column names.
            entityType.Property(e => e.State)
                .HasColumn(_mapping, "is_active", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.ApplyTime)
                .HasColumn(_mapping, "apply_timing", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.ShowFirstN)
                .HasColumn(_mapping, "is_show_topn", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.TopValue)
                .HasColumn(_mapping, "top_value", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Distinct)
                .HasColumn(_mapping, "is_distinct", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.CleanPart)
                .HasColumn(_mapping, "is_clean_part", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.CleanAll)
                .HasColumn(_mapping, "is_clean_all", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.CleanTiming)
                .HasColumn(_mapping, "clean_timing", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.CleanBlank)
                .HasColumn(_mapping, "is_clean_blank", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.Sort)
                .HasColumn(_mapping, "is_sort", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.KeepRowCol)
                .HasColumn(_mapping, "is_keep_row_col", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.Mobile)
                .HasColumn(_mapping, "is_applied_mobile", DbType.Boolean)
                .IsRequired();
            // Explicitly optional, so first_key accepts NULL. The same holds for second_key,
            // third_key and workflow_id.
            entityType.Property(e => e.FirstKey)
                .HasColumn(_mapping, "first_key", DbType.Int32)
                .IsRequired(false)
                ;
            // Order columns are non-Unicode strings of up to 50 characters.
            entityType.Property(e => e.FirstOrderBy)
                .HasColumn(_mapping, "first_key_order", DbType.AnsiString, 50);
            entityType.Property(e => e.SecondKey)
                .HasColumn(_mapping, "second_key", DbType.Int32)
                .IsRequired(false)
                ;
            // SecondKeyType and ThirdKeyType are stored in second_key_order and third_key_order,
            // the same pattern as FirstOrderBy despite the different property names.
            entityType.Property(e => e.SecondKeyType)
                .HasColumn(_mapping, "second_key_order", DbType.AnsiString, 50);
            entityType.Property(e => e.ThirdKey)
                .HasColumn(_mapping, "third_key", DbType.Int32)
                .IsRequired(false)
                ;
            entityType.Property(e => e.ThirdKeyType)
                .HasColumn(_mapping, "third_key_order", DbType.AnsiString, 50);
            // Filter and RawFilter each get their own 4000-character Unicode column, so the row
            // keeps both side by side.
            entityType.Property(e => e.Filter)
                .HasColumn(_mapping, "filter", DbType.String, 4000);
            entityType.Property(e => e.RawFilter)
                .HasColumn(_mapping, "raw_filter", DbType.String, 4000);
            entityType.Property(e => e.TableId)
                .HasColumn(_mapping, "table_id", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.Seq)
                .HasColumn(_mapping, "seq", DbType.Int32)
                .IsRequired();
            entityType.Property(e => e.ApplyWorkFlow)
                .HasColumn(_mapping, "is_in_workflow", DbType.Boolean)
                .IsRequired();
            entityType.Property(e => e.WorkFlowId)
                .HasColumn(_mapping, "workflow_id", DbType.Int32)
                .IsRequired(false)
                ;
            entityType.Property(e => e.ActivityIdList)
                .HasColumn(_mapping, "activity_id", DbType.String, 4000);
            entityType.Property(e => e.ActivityNameList)
                .HasColumn(_mapping, "activity_name", DbType.String, 4000);
            entityType.Property(e => e.ExecFilter)
                .HasColumn(_mapping, "execute_condition", DbType.String, 4000);
            // ConditionExpression is stored in from_expression, not in a column named after the
            // property.
            entityType.Property(e => e.ConditionExpression)
                .HasColumn(_mapping, "from_expression", DbType.String, 4000);
            // ConditionRefenence maps to sql_spec with size -1, the only non-positive size in
            // these configurations. How it shapes the column is decided by HasColumn and the
            // mapping.
            entityType.Property(e => e.ConditionRefenence)
                .HasColumn(_mapping, "sql_spec", DbType.String, -1);
            // ast_expression, ast_filter and ast_query are binary columns, each given size 8000,
            // unlike the text columns around them.
            entityType.Property(e => e.ConditionAstExpression)
                .HasColumn(_mapping, "ast_expression", DbType.Binary, 8000);
            entityType.Property(e => e.ConditionParam)
                .HasColumn(_mapping, "cond_param", DbType.String, 1000);
            entityType.Property(e => e.InputParam)
                .HasColumn(_mapping, "input_param", DbType.String, 4000);
            entityType.Property(e => e.MatchFields)
                .HasColumn(_mapping, "match_field", DbType.String, 1000);
            entityType.Property(e => e.FillingFields)
                .HasColumn(_mapping, "filling_field", DbType.String, 1000);
            entityType.Property(e => e.TriggerFields)
                .HasColumn(_mapping, "trigger_field", DbType.String, 1000);
            // AutoMatch has no IsRequired call, nor do Classify, CreateUser, CreateDate and
            // Delimiter, so their nullability follows EF's convention for each property's CLR
            // type.
            entityType.Property(e => e.AutoMatch)
                .HasColumn(_mapping, "auto_match", DbType.Boolean);
            entityType.Property(e => e.ReferenceFields)
                .HasColumn(_mapping, "ref_field", DbType.String, 1000);
            entityType.Property(e => e.AstFilter)
                .HasColumn(_mapping, "ast_filter", DbType.Binary, 8000);
            entityType.Property(e => e.AstQuery)
                .HasColumn(_mapping, "ast_query", DbType.Binary, 8000);
            entityType.Property(e => e.Classify)
                .HasColumn(_mapping, "is_classify", DbType.Boolean);
            entityType.Property(e => e.ClassifySet)
                .HasColumn(_mapping, "classifyset", DbType.String, 4000);
            entityType.Property(e => e.CreateUser)
                .HasColumn(_mapping, "create_user", DbType.Int32);
            entityType.Property(e => e.CreateDate)
                .HasColumn(_mapping, "create_date", DbType.DateTime);
            entityType.Property(e => e.Delimiter)
                .HasColumn(_mapping, "delimiter", DbType.Int32);
            // Not mapped: EF neither loads nor saves Columns, Sources or Relations, and builds no
            // relationships from them.
            entityType.Ignore(e => e.Columns);
            entityType.Ignore(e => e.Sources);
            entityType.Ignore(e => e.Relations);

            entityType.HasKey(e => e.Id);
            // EF neither generates Id nor treats it as database-generated, so the caller's value
            // is inserted as is.
            entityType.Property(e => e.Id)
                .ValueGeneratedNever();
            // Every column name above must exist in this table.
            entityType.ToTable("tb_sys_query_formula");
        }
    }
}
