/*
 * Stages Entity Framework changes for a template's data sheets and their child fields without
 * saving them. UpdateTemplateDataSheets passes deleted and modified sheets and fields to
 * RemoveRange and UpdateRange, renumbers each sheet's field Seq, and sets per-property modified
 * flags on tracked field entries. It also removes TemplateFieldSpecEntity rows whose Id matches a
 * removed or spec-cleared field. UpdateTemplateReference removes formula, connect-node and
 * condition rows that point at deleted fields. Both methods finish synchronously through
 * Task.CompletedTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        public async Task UpdateTemplateDataSheets(IList<DataSheetEntity> dataSheets)
        {
            // Sheets without an Id were never stored, so they are skipped; deleted Registerchecker
            // sheets are also excluded from removal.
            var deleteSheets = dataSheets.Where(e => e.RowState == RowState.Deleted && e.Id != 0 && e.Type != (int)DataSheetType.Registerchecker);
            RemoveRange(deleteSheets);

            var updateSheets = dataSheets.Where(e => e.RowState == RowState.Modified && e.Id != 0);
            UpdateRange(updateSheets);

            List<int> removeSpecList = new List<int>();
            //update field
            foreach (var sheet in dataSheets)
            {
                var dataFields = sheet.Children;
                // Numbering starts at 20 for Registerchecker sheets and at 5 otherwise, so three
                // live fields on a normal sheet get Seq 5, 6 and 7.
                int seq = sheet.Type == (int)DataSheetType.Registerchecker ? 20 : 5;
                // Deleted fields get no number, so the remaining fields stay consecutive.
                foreach (var field in dataFields.Where(e => e.RowState != RowState.Deleted))
                {
                    field.Seq = seq++;
                }

                //delete cascade
                var delete = dataFields.Where(e => e.RowState == RowState.Deleted && e.Id != 0);
                RemoveRange(delete);

                var update = dataFields.Where(e => e.RowState == RowState.Modified && e.Id != 0);
                UpdateRange(update);

                //modified non-cascade
                update = dataFields.Where(e => e.RowState == RowState.Unchanged && e.Id != 0);
                // These fields still carry a new Seq, so Seq is flagged for writing while the four
                // phone and Excel properties are kept out of the update.
                foreach (var field in update)
                {
                    var entry = CurrentContext.Entry(field);
                    entry.Property(e => e.Seq).IsModified = true;
                    entry.Property(e => e.PhonePageHide).IsModified = false;
                    entry.Property(e => e.PhonePreviewHide).IsModified = false;
                    entry.Property(e => e.ExcelFormula).IsModified = false;
                    entry.Property(e => e.RawExcelFormula).IsModified = false;
                }

                //由於前端綁定Id = 0 DataFieldEntity，導致將所有Endtity全部設置為Update
                var updated = dataFields.Where(e => e.Id > 0);
                // This pass reads the state Entity Framework now holds for each stored field,
                // which can differ from its RowState.
                foreach (var field in updated)

                {
                    EntityEntry<DataFieldEntity> entry = CurrentContext.Entry(field);
                    if (entry == null)
                    {
                        continue;
                    }
                    if (entry.State == EntityState.Deleted)
                    {
                        // The spec row for a removed field shares the field's Id, so it is queued
                        // for removal too.
                        removeSpecList.Add(field.Id);
                        continue;
                    }

                    if (entry.State == EntityState.Modified)
                    {
                        // Keeps CondId out of the update even when other properties change.
                        entry.Property(e => e.CondId).IsModified = false; //暫時不允許修改
                        // A blank or whitespace SpecId clears the spec link: both columns are
                        // written as null and the matching spec row is queued for removal.
                        if (string.IsNullOrWhiteSpace(field.SpecId))
                        {
                            field.SpecId = null;
                            field.SpecType = null;
                            entry.Property(e => e.SpecId).IsModified = true;
                            entry.Property(e => e.SpecType).IsModified = true;
                            removeSpecList.Add(field.Id);
                        }
                        else
                        {
                            // Otherwise the existing spec link is left untouched in the database.
                            entry.Property(e => e.SpecId).IsModified = false;
                            entry.Property(e => e.SpecType).IsModified = false;
                        }
                    }
                }
            }
            // Ids are gathered across all sheets, so spec rows are queried and removed once.
            if (removeSpecList.Any())
            {
                //delete spec
                IQueryable<TemplateFieldSpecEntity> delSpecs = CurrentContext.Set<TemplateFieldSpecEntity>()
                        .Where(e => removeSpecList.Contains(e.Id))
                        .Select(e => new TemplateFieldSpecEntity { Id = e.Id, SpecId = e.SpecId, SpecType = e.SpecType });

                //cascade delete
                RemoveRange(delSpecs);

                // Logs the queued count and Ids; the rows are only marked here, not yet saved.
                _logger.LogInformation($"delete {removeSpecList.Count} entity {typeof(TemplateFieldSpecEntity)},identity = {string.Join(',', removeSpecList)}");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// 清空外鍵關聯數據
        /// </summary>
        /// <param name="dataSheets"></param>
        /// <returns></returns>
        public async Task UpdateTemplateReference(IList<DataSheetEntity> dataSheets)
        {
            Func<DataSheetEntity, IEnumerable<int>> selector = e =>
            {
                // A deleted sheet takes all its child field Ids with it; a null Children list
                // yields none.
                if (e.RowState == RowState.Deleted)
                {
                    var deleteFields = e.Children?.Select(f => f.Id) ?? Enumerable.Empty<int>();
                    return deleteFields;
                }
                // For a modified sheet, only its stored fields marked Deleted count.
                if (e.RowState == RowState.Modified)
                {
                    var nonModfiedFields = e.Children.Where(f => f.Id > 0 && f.RowState == RowState.Deleted).Select(f => f.Id);
                    return nonModfiedFields;
                }
                return Enumerable.Empty<int>();
            };

            // Only stored sheets are examined, and ToList fixes the Id set reused by the four
            // queries below.
            var deleteFields = dataSheets.Where(e => e.Id > 0).SelectMany(selector).ToList();
            if (deleteFields.Any())
            {
                // Related rows are matched by FieldId, DestField or Owner against the deleted
                // field Ids.
                var qformulas = CurrentContext.Set<QueryFormulaFieldEntity>().Where(e => deleteFields.Contains(e.FieldId));
                var wformulas = CurrentContext.Set<WriteFormulaFieldEntity>().Where(e => deleteFields.Contains(e.FieldId));
                var connectNodes = CurrentContext.Set<TemplateConnectNodeEntity>().Where(e => deleteFields.Contains(e.DestField));
                var fieldCoditions = CurrentContext.Set<DataFieldConditionEntity>().Where(e => deleteFields.Contains(e.Owner));

                // Each row is projected to a stub holding only its Id before being passed to
                // RemoveRange.
                RemoveRange(qformulas.Select(e => new QueryFormulaFieldEntity() { Id = e.Id }).AsQueryable());
                RemoveRange(wformulas.Select(e => new WriteFormulaFieldEntity() { Id = e.Id }).AsQueryable());
                RemoveRange(connectNodes.Select(e => new TemplateConnectNodeEntity() { Id = e.Id }).AsQueryable());
                RemoveRange(fieldCoditions.Select(e => new DataFieldConditionEntity() { Id = e.Id }).AsQueryable());

                _logger.LogInformation($"delete {deleteFields.Count} related entity of {typeof(QueryFormulaFieldEntity)} {typeof(WriteFormulaFieldEntity)} {typeof(TemplateConnectNodeEntity)} {typeof(DataFieldConditionEntity)},identity = {string.Join(',', deleteFields)}");
            }
            await Task.CompletedTask;
        }
    }
}
