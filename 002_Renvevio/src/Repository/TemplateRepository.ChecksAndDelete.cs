/*
 * Checks, loads and edits template metadata: whether a table's existing rows fit a primary key,
 * unique or column-type change, plus reads of sheets, fields, formulas, actions and specs, sibling
 * reordering, reference checks and deletion. Each check returns null when the change can go ahead,
 * or a message to show when it cannot. The two constraint checks build COUNT queries with the
 * runtime SQL helper's quoting and run them through ExecuteScalarAsync, inside the context's
 * current transaction. UpdateTemplateName, UpdateTemplateHierarchy and SoftDeleteTemplate only
 * change or flag entities on the context and call no SaveChanges here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;
using Renvevio.Services;
using System.Data;
using Microsoft.EntityFrameworkCore.Metadata;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        /// <summary>
        /// Runs three counts on the sheet's table: all rows, rows with a null in any key column,
        /// and distinct key combinations. The null test comes first, so a table with both nulls and
        /// duplicates gets the null message. For example, with 5 rows, no nulls and only 4 distinct
        /// (A,B) pairs, count 5 differs from distinctCount 4, so the duplicate message is returned.
        /// </summary>
        private async Task<string> CheckPrimaryConstraint(IRelationalCommandBuilderFactory factory, DataSheetEntity sheet)
        {
            // Only fields that are not deleted and are flagged as primary take part. A null
            // Children list leaves fields null, so the check below fails and the method returns
            // null.
            var fields = sheet.Children?.Where(f => f.RowState != RowState.Deleted && f.PrimaryKey).ToList();
            if (fields?.Any() == true)
            {
                var helper = DbContextProvider.RuntimeSqlGenerationHelper;
                int count = 0;
                int nullCount = 0;
                int distinctCount = 0;
                var builder = new StringBuilder();
                builder.Append("SELECT COUNT(*) FROM " + helper.DelimitIdentifier(sheet.TableName)).AppendLine(helper.StatementTerminator);
                count = await ExecuteScalarAsync(builder.ToString());
                // The key columns are joined with OR, so a row counts once if any one of its key
                // columns is null.
                builder.Clear().Append("SELECT COUNT(*) FROM " + helper.DelimitIdentifier(sheet.TableName) + " WHERE ").Append(string.Join(" OR ", fields.Select(f => helper.DelimitIdentifier(f.Column) + " IS NULL"))).AppendLine(helper.StatementTerminator);
                nullCount = await ExecuteScalarAsync(builder.ToString());
                // DISTINCT covers all key columns together, so the result counts distinct
                // combinations rather than values per column. The derived table is given the alias
                // t.
                builder.Clear().Append("SELECT COUNT(*) FROM (SELECT DISTINCT ").Append(string.Join(',', fields.Select(f => helper.DelimitIdentifier(f.Column)))).Append(" FROM ").Append(helper.DelimitIdentifier(sheet.TableName)).Append(") t").AppendLine(helper.StatementTerminator);
                distinctCount = await ExecuteScalarAsync(builder.ToString());
                // The count > 0 guard lets an empty table pass both tests.
                if (count > 0 && nullCount > 0)
                {
                    return $"[{sheet.Name}]选择的主键列中含有空值，无法构建主键约束";
                }
                else if (count > 0 && count != distinctCount)
                {
                    return $"[{sheet.Name}]的已有数据不满足唯一性要求，无法构建主键约束";
                }
            }
            return null;
        }

        /// <summary>
        /// Like the primary check, for each live unique field on its own: null when the existing
        /// non-null values are distinct, otherwise the message to show.
        /// </summary>
        private async Task<string> CheckUniqueConstraint(IRelationalCommandBuilderFactory factory, DataSheetEntity sheet)
        {
            var fields = sheet.Children?.Where(f => f.RowState != RowState.Deleted && f.Unique == true).ToList();
            if (fields?.Any() == true)
            {
                var helper = DbContextProvider.RuntimeSqlGenerationHelper;
                // The loop returns on the first field that fails, so later fields are not checked.
                foreach (var field in fields)
                {
                    var column = helper.DelimitIdentifier(field.Column);
                    var table = helper.DelimitIdentifier(sheet.TableName);
                    // COUNT(column) and COUNT(DISTINCT column) both skip nulls, so several null
                    // rows do not fail the test. For example, values 1, 2, 2 and null give 3
                    // against 2, which returns the message.
                    var count = await ExecuteScalarAsync("SELECT COUNT(" + column + ") FROM " + table + helper.StatementTerminator);
                    var distinctCount = await ExecuteScalarAsync("SELECT COUNT(DISTINCT " + column + ") FROM " + table + helper.StatementTerminator);
                    if (count != distinctCount)
                    {
                        return $"[{sheet.Name}]的[{field.Name}]已有数据不满足唯一性要求，无法构建唯一约束";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Makes two untracked queries: the template's sheets, ordered by Seq and holding only Id,
        /// Name and TableName; then all their fields, ordered by sheet and Seq, with only the
        /// listed columns set. The fields are then attached to their sheets in memory.
        /// </summary>
        public async Task<IList<DataSheetEntity>> GetOriginalTemplateSheets(int templateId)
        {
            var entities = await CurrentContext.Set<DataSheetEntity>().AsQueryable()
                .Where(s => s.Owner == templateId)
                .OrderBy(s => s.Seq)
                .Select(e => new DataSheetEntity { Id = e.Id, Name = e.Name, TableName = e.TableName })
                .AsNoTracking()
                .ToListAsync();
            var tables = entities.Select(s => s.Id).ToList();
            var fields = await CurrentContext.Set<DataFieldEntity>().AsQueryable()
                .Where(f => tables.Contains(f.Owner))
                .OrderBy(f => f.Owner)
                .ThenBy(f => f.Seq)
                .Select(e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Name = e.Name,
                    Column = e.Column,
                    BaseType = e.BaseType
                })
                .AsNoTracking()
                .ToListAsync();
            foreach (var entity in entities)
            {
                // A sheet with no fields gets an empty list rather than null, and each field keeps
                // its Seq order.
                entity.Children = fields.Where(f => f.Owner == entity.Id).ToList();
            }
            return entities;
        }
        /// <summary>
        /// Attachment and image fields are refused before any query runs. A table with no rows
        /// passes without a cast test. Otherwise every non-null value is cast to the requested
        /// type: decimal(19,6) for Numeric, datetime for Datetime, and varchar for any other type.
        /// </summary>
        public async Task<string> CheckFieldType(DataSheetEntity sheet, DataFieldEntity field, FieldTypeRequest request)
        {
            if (field.BaseType == (int)DataFieldType.Attachment || field.BaseType == (int)DataFieldType.Image)
            {
                return "附件和图片类型不能修改";
            }
            var sqlBuilder = new StringBuilder();
            DbConnection conn = CurrentContext.Database.GetDbConnection();
            sqlBuilder.Append($"SELECT COUNT(*) FROM {sheet.TableName}");
            var count = await conn.ExecuteScalarAsync<int>(sqlBuilder.ToString());
            if (count <= 0) return null;
            sqlBuilder.Clear();
            switch ((DataFieldType)request.BaseType)
            {
                case DataFieldType.Numeric:
                    sqlBuilder.Append(" SELECT CAST(" + field.Column + " AS decimal(19,6)) from " + sheet.TableName + " where " + field.Column + " is not null");
                    break;
                case DataFieldType.Datetime:
                    sqlBuilder.Append(" SELECT CAST(" + field.Column + " AS datetime) from " + sheet.TableName + " where " + field.Column + " is not null");
                    break;
                default:
                    sqlBuilder.Append(" SELECT CAST(" + field.Column + " AS varchar) from " + sheet.TableName + " where " + field.Column + " is not null");
                    break;
            }
            try
            {
                using (var reader = await conn.ExecuteReaderAsync(sqlBuilder.ToString()))
                {
                    // The reader is read to the end so that a conversion error on any row, which
                    // may only surface when that row is fetched, is raised inside the try.
                    while (reader.Read()) { }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "data column type cast failed.");
                return "表中字段已存储数据与选择类型不符，不能强制转换";
            }
            return null;
        }
        public async Task<IList<WriteFormulaEntity>> GetWriteFormulaList(Expression<Func<WriteFormulaEntity, bool>> predicate)
        {
            // Rows are ordered by Owner and then Seq. FromResult only wraps the list that has
            // already been loaded.
            var entities = await CurrentContext.Set<WriteFormulaEntity>().Where(predicate).OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            return await Task.FromResult(entities);
        }
        public async Task<IList<TemplateActionEntity>> GetTemplatesActionAsync(Expression<Func<TemplateActionEntity, bool>> predicate)
        {
            var entities = await CurrentContext.Set<TemplateActionEntity>().Where(predicate).OrderBy(e => e.Owner).ThenBy(e => e.Seq).ToListAsync();
            return await Task.FromResult(entities);
        }
        public async Task<IList<DataSpecSummaryEntity>> GetFieldSpecList()
        {
            var entities = await CurrentContext.Set<DataSpecSummaryEntity>().ToListAsync();
            return await Task.FromResult(entities);
        }
        public async Task<IList<DataSpecListFieldEntity>> GetFieldSpecOutput(int id)
        {
            // SpecId is read only from a summary of type TableList. When none matches, listId is
            // its type's default value and the field query filters on that value.
            var listId = await CurrentContext.Set<DataSpecSummaryEntity>().Where(e => e.Id == id && e.Type == (int)DataSpecification.TableList).Select(e => e.SpecId).FirstOrDefaultAsync();
            // Hidden fields are left out, and the rest are returned untracked in Seq order.
            var entities = await CurrentContext.Set<DataSpecListFieldEntity>().Where(e => e.Owner == listId && !e.Hide).OrderBy(e => e.Seq).AsNoTracking().ToListAsync();
            return await Task.FromResult(entities);
        }
        public async Task<IList<QueryFormulaEntity>> GetQueryFormulaList(int id)
        {
            var entities = await CurrentContext.Set<QueryFormulaEntity>().AsQueryable().Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
            return await Task.FromResult(entities);
        }
        public async Task UpdateTemplateName(TemplateEntity entity)
        {
            // Delegates to the base Update. Nothing is awaited except a completed task.
            Update(entity);
            await Task.CompletedTask;
        }
        public async Task UpdateTemplateHierarchy(TemplateEntity entity)
        {
            // Loads the siblings under the same Owner, leaving out the entity itself, ordered by
            // their current Seq.
            var entities = await CurrentContext.Set<TemplateEntity>().Where(d => d.Owner == entity.Owner && d.Id != entity.Id).OrderBy(d => d.Seq).ToListAsync();
            var seq = 0;
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var item in entities)
            {
                // Siblings are renumbered from 0, skipping the slot the entity asked for. For
                // example, siblings at 0, 1 and 2 with entity.Seq 1 become 0, 2 and 3, and the
                // entity keeps 1. With entity.Seq 10 they become 0, 1 and 2, and the Min on the
                // line after the loop gives the entity 3, the end of the list.
                if (seq == entity.Seq) seq++;
                item.Seq = seq++;
                CurrentContext.Entry(item).Property(e => e.Seq).IsModified = true;
            }
            entity.Seq = Math.Min(seq, entity.Seq);
            // Owner is raised to at least 1 after the siblings have already been chosen with the
            // Owner value as given.
            entity.Owner = Math.Max(1, entity.Owner);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
            CurrentContext.Entry(entity).Property(e => e.Owner).IsModified = true;
        }
        public async Task<string> CheckTemplateReference(TemplateEntity entity)
        {
            // The reference checks run in this order and stop at the first one that returns a
            // non-blank message.
            Func<TemplateEntity, Task<string>>[] funcs = {
                CheckReferenceInComboSpecification,
                CheckReferenceInTreeSpecification,
                CheckReferenceInListSpecification,
                CheckReferenceInWorkflow,
                CheckReferenceInQueryFormula,
                CheckReferenceInWriteFormula,
                CheckReferenceInNewFormula,
                CheckReferenceInDataView,
                CheckReferenceInDataViewUnion
            };
            //children
            entity.Children = await CurrentContext.Set<DataSheetEntity>().AsNoTracking().Where(e => e.Owner == entity.Id).ToListAsync();
            // If no check finds a reference, the value returned is the last check's result, so
            // null, empty or whitespace all mean the template is free to delete.
            var result = string.Empty;
            foreach (var func in funcs)
            {
                result = await func(entity);
                if (!string.IsNullOrWhiteSpace(result)) break;
            }
            return result;
        }
        public async Task DeleteTemplate(TemplateEntity entity)
        {
            // Each delete step is awaited before the next one starts, in this fixed order. An
            // exception in any step stops the steps after it.
            Func<TemplateEntity, Task>[] funcs = {
                DeleteTemplateInQueryFormula,
                DeleteTemplateInWriteFormula,
                DeleteTemplateInControl,
                DeleteTemplateInSheet,
                DeleteTemplateInPermission,
                DeleteTemplateInTemplate,
                DeleteTemplateInTable
            };
            foreach (var func in funcs)
            {
                await func(entity);
            }
        }
        public async Task SoftDeleteTemplate(TemplateEntity entity)
        {
            entity.IsDeleted = true;
            // A suffix is appended to the name, and only IsDeleted and Name are flagged as
            // modified.
            entity.Name = $"{entity.Name}-删除";
            CurrentContext.Entry(entity).Property(e => e.IsDeleted).IsModified = true;
            CurrentContext.Entry(entity).Property(e => e.Name).IsModified = true;
            // This query is tracked, so enumerating it loads the sheets into the context, and
            // their IsDeleted changes are flagged for the next save.
            var sheets = CurrentContext.Set<DataSheetEntity>().AsQueryable().Where(e => e.Owner == entity.Id);
            foreach (var item in sheets)
            {
                item.IsDeleted = true;
                CurrentContext.Entry(item).Property(e => e.IsDeleted).IsModified = true;
            }
            var queryable = CurrentContext.Set<TemplatePermissionEntity>().Where(e => e.TemplateId == entity.Id);
            // The permissions are projected to new entities carrying only Id and passed to
            // RemoveRange, so the full rows are not loaded.
            RemoveRange(queryable.Select(e => new TemplatePermissionEntity { Id = e.Id }));
            await Task.CompletedTask;
        }

        /// <summary>
        /// The first column of the first row of a query the repository wrote (no input values), as
        /// a whole number.
        /// </summary>
        private async Task<int> ExecuteScalarAsync(string sql)
        {
            // Passing the context's current transaction, if any, lets the query see uncommitted
            // changes made in that transaction.
            var value = await CurrentContext.Database.GetDbConnection().ExecuteScalarAsync<object>(sql, transaction: CurrentContext.Database.CurrentTransaction?.GetDbTransaction());
            // A null or DBNull result is read as 0. Convert.ToInt32 also accepts a COUNT that the
            // provider returns as a 64-bit value.
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }
    }
}
