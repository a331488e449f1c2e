/*
 * Completes a write formula in place: it appends a column for each target field the formula does
 * not yet map, renumbers the column order when needed, and copies the target's name onto the
 * entity. The write type decides where the fields come from and which table supplies the name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    internal partial class WriteFormulaRepository : RepositoryBase, IWriteFormulaRepository
    {
        private async Task FillReferenceAsync(WriteFormulaEntity entity)
        {
            // Any column lacking a sequence forces renumbering, even when nothing is appended.
            bool AssignFormSeqield = entity.Columns.Any(e => !e.Seq.HasValue);
            // A missing target becomes 0 and is matched against ids and owners as is.
            int target = entity.TargetId ?? default;

            IQueryable<DataFieldEntity> query = EntityQuery<DataFieldEntity>();

            // Here the target is a template, so its fields are those of its master data sheets.
            if (entity.WriteType == (int)WriteType.NewReport)
            {
                query = query.Join(EntityQuery<DataSheetEntity>(), f => f.Owner, t => t.Id,
                    (f, t) => new { f, t })
                    .Where(e => e.t.Owner == target && e.t.Type == (int)DataSheetType.Master)
                    .Select(e => e.f);
            }
            else if (entity.WriteType == (int)WriteType.UpdateRecord || entity.WriteType == (int)WriteType.AddRecord)
            {
                query = query.Where(e => e.Owner == target);
            }
            else
            {
                // Other write types append no columns.
                query = null;
            }

            if (query != null)
            {
                List<int> fields = entity.Columns.Select(e => e.FieldId).ToList();
            
                Dictionary<int, DataFieldEntity> dicFields = await query.Where(e => !fields.Contains(e.Id))
                    .OrderBy(e => e.Seq)
                    .Select(e => new DataFieldEntity()
                    {
                        Id = e.Id,
                        BaseType = e.BaseType,
                        Name = e.Name,
                        Column = e.Column,
                    }).ToDictionaryAsync(e => e.Id, e => e);
                // Column count before appending, compared afterwards to detect additions.
                int count = entity.Columns.Count;
                foreach (var field in dicFields.Values.Where(e => !fields.Contains(e.Id)).OrderBy(e => e.Seq))
                {
                    // Appended columns start unmapped, with a placeholder Seq of 0 that
                    // renumbering replaces.
                    entity.Columns.Add(new WriteFormulaFieldEntity()
                    {
                        Id = 0,
                        Owner = entity.Id,
                        Expression = null,
                        RawExpression = null,
                        FieldId = field.Id,
                        FieldName = field.Column,
                        FieldNativeName = field.Name,
                        Unique = false,
                        Seq = 0,
                    });
                }

                if (!AssignFormSeqield && entity.Columns.Count > count)
                    AssignFormSeqield = true;
            }

            if (AssignFormSeqield)
            {
                // Numbering follows list order, not old Seq values: existing columns with Seq 3
                // and 5 plus two appended fields become 1, 2, 3, 4.
                int i = 0;
                foreach (var field in entity.Columns)
                    field.Seq = ++ i;
            }

            string nativeName = string.Empty;
            if (entity.WriteType == (int)WriteType.NewReport 
                || entity.WriteType == (int)WriteType.DeleteReport)
            {
                // Query filters are bypassed so rows they would hide still supply a name.
                nativeName = await EntityQuery<TemplateEntity>().IgnoreQueryFilters()
                    .Where(e => e.Id == target)
                    .Select(e => e.Name).FirstOrDefaultAsync();
            }
            else
            {
                nativeName = await EntityQuery<DataSheetEntity>().IgnoreQueryFilters()
                    .Where(e => e.Id == target)
                    .Select(e => e.Name).FirstOrDefaultAsync();
            }

            // An empty or missing name keeps the existing TargetNativeName.
            if (!string.IsNullOrEmpty(nativeName))
            {
                entity.TargetNativeName = nativeName;
            }
        }

    }
}
