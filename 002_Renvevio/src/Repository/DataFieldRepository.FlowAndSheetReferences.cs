/*
 * Reports where a data field of a sheet is referenced by workflows, templates, resources, menus
 * and other settings. Each method returns a localized message naming the referencing item, or an
 * empty string when nothing is found. CheckReference is the entry point: it sends calculative and
 * rolling fields to CheckCalculator, template references to CheckSheetReference, and answers other
 * reference kinds with its own queries on CurrentContext. Three of its branches stage row removals
 * in the context without saving them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Logging;


namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        /// <summary>
        /// Searches workflow data transfers, direction conditions and activity areas in that order,
        /// and stops at the first workflow owner found.
        /// </summary>
        public async Task<string> CheckCalculator(DataFieldEntity field, DataSheetEntity sheet)
        {
            int owner = 0;
            // FirstOrDefaultAsync on an int projection yields 0 when no row matches, so 0 means
            // "not found" and lets the next source be tried.
            owner = await CurrentContext.Set<WorkFlowDataTransferEntity>().AsNoTracking().Where(e => e.SourceField == field.Id || e.TergetField == field.Id).Select(e => e.Owner).FirstOrDefaultAsync();
            if(owner == 0)
            {
                // Matches the literal text "[SheetName].[FieldName]" inside the condition string.
                owner = await CurrentContext.Set<WorkFlowDirectionEntity>().AsNoTracking().Where(e => e.Condition.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).FirstOrDefaultAsync();
            }
            if(owner == 0)
            {
                // The area columns hold comma-separated ids, and wrapping both sides in commas
                // prevents partial matches. For example, OperAreaId "3,12,40" becomes ",3,12,40,",
                // which matches "%,12,%" for field 12 but not for field 2 or 112.
                owner = await CurrentContext.Set<WorkFlowActivityEntity>().AsNoTracking().Where(e => EF.Functions.Like("," + e.OperAreaId + ",", string.Format("%,{0},%", field.Id)) || EF.Functions.Like("," + e.ViewAreaId + ",", string.Format("%,{0},%", field.Id)) || EF.Functions.Like("," + e.NoteAreaId + ",", string.Format("%,{0},%", field.Id))).Select(e => e.Owner).FirstOrDefaultAsync();
            }
            if (owner != 0)
            {
                // Only Id and Name are projected, because only the name goes into the message.
                var flow = await CurrentContext.Set<WorkFlowEntity>().AsNoTracking().Where(e => e.Id == owner).Select(e => new WorkFlowEntity() { Id = e.Id, Name = e.Name }).AsNoTracking().FirstOrDefaultAsync();
                // If the owner id points to no existing workflow, an empty string is returned as
                // if the field were unreferenced.
                return flow == null ? string.Empty : _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.WorkFlow, flow.Name, field.Name);
            }
            else { return string.Empty; }
        }

        /// <summary>
        /// Looks for the first non-deleted template whose lock filter contains
        /// "[SheetName].[FieldName]". Global query filters are bypassed, so deletion is checked
        /// explicitly through IsDeleted.
        /// </summary>
        public async Task<string> CheckSheetReference(DataSheetEntity sheet, DataFieldEntity field)
        {
            int owner = 0;
            var tmp = CurrentContext.Set<TemplateEntity>().AsNoTracking().IgnoreQueryFilters().Where(e => !e.IsDeleted);
            if (owner == 0)
            {
                tmp = tmp.Where(e => e.LockFilter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name)));
            }
            else
            {
                tmp = tmp.Where(e => e.Id == owner);
            }
            var entity = await tmp.Select(e => new TemplateEntity() { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            // Uses the same localized message format as CheckCalculator, with the template name in
            // place of a workflow name.
            return entity == null ? string.Empty : _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Template, entity.Name, field.Name);
        }

        public async Task<string> CheckReference(DataSheetEntity sheet, DataFieldEntity field)
        {
            // Calculative and rolling fields are checked only against workflows, whatever their
            // Reference value is.
            if (field.FieldType == FieldTypes.Calculative || field.FieldType == FieldTypes.Rolling) { return await CheckCalculator(field, sheet); } 
            // A Reference of 0 means the field declares no reference, so nothing is queried.
            if (field.Reference == 0) { return string.Empty; }
            IQueryable<int> deleteQuery;
            List<int> owner;
            switch (field.Reference)
            {
                case ReferenceType.Resource: 
                    // A field counts here if it fills any of the five field or area columns of a
                    // resource.
                    owner = await CurrentContext.Set<ResourceEntity>().Where(e => e.ModifyField == field.Id || e.DeleteField == field.Id || e.ViewAreaId == field.Id || e.OperAreaId == field.Id || e.NoteAreaId == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.WorkFlowSetting: owner = await CurrentContext.Set<WorkFlowValueSettingEntity>().Where(e => e.SheetId == sheet.Id && e.FieldId == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.MenuRelvant: 
                    // Selects owners that have a row for this sheet and field and also rows for
                    // other fields. The next line marks those other-field rows of these owners for
                    // removal. That removal takes effect only when the caller saves the context.
                    deleteQuery = from c in CurrentContext.Set<MenuRelvant>().Where(e => e.SheetId == sheet.Id && e.FieldId == field.Id) from e in CurrentContext.Set<MenuRelvant>().Where(e => e.Owner == c.Owner && e.FieldId != field.Id) select e.Owner;
                    CurrentContext.RemoveRange(await CurrentContext.Set<MenuRelvant>().Where(e => deleteQuery.Contains(e.Owner) && e.FieldId != field.Id).ToListAsync());
                    // Counts the remaining rows for this sheet and field. The count is rows, so an
                    // owner with two matching rows counts twice.
                    owner = await CurrentContext.Set<MenuRelvant>().Where(e => e.SheetId == sheet.Id && e.FieldId == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.SheetRelvant:
                    deleteQuery = from c in CurrentContext.Set<SheetRelvant>().Where(e => e.SheetId == sheet.Id && e.FieldId == field.Id) from e in CurrentContext.Set<SheetRelvant>().Where(e => e.Owner == c.Owner && e.FieldId != field.Id) select e.Owner;
                    CurrentContext.RemoveRange(await CurrentContext.Set<SheetRelvant>().Where(e => deleteQuery.Contains(e.Owner) && e.FieldId != field.Id).ToListAsync());
                    owner = await CurrentContext.Set<SheetRelvant>().Where(e => e.SheetId == sheet.Id && e.FieldId == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.Register:
                    deleteQuery = from c in CurrentContext.Set<RegisterEntity>().Where(e => e.ConditonSheet == sheet.Id && e.ConditonField == field.Id) from e in CurrentContext.Set<RegisterEntity>().Where(e => e.Owner == c.Owner && e.ConditonField != field.Id) select e.Owner;
                    CurrentContext.RemoveRange(await CurrentContext.Set<RegisterEntity>().Where(e => deleteQuery.Contains(e.Owner) && e.ConditonField != field.Id).ToListAsync());
                    owner = await CurrentContext.Set<RegisterEntity>().Where(e => e.ConditonSheet == sheet.Id && e.ConditonField == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.QueryFormula:
                    QueryFormulaEntity entity = await CurrentContext.Set<QueryFormulaEntity>().Where(e => e.ConditonSheet == sheet.Id && e.ConditonField == field.Id).Select(e => new QueryFormulaEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
                    // A query formula reference returns at once with the formula's name instead of
                    // the count format used below.
                    if (entity == null) { owner = new List<int>(); } else { return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.QueryFormula, entity.Name, field.Name); }
                    break;        
                // Looks up through the sheet's owner rather than the field.
                case ReferenceType.WorkFlow: owner = await CurrentContext.Set<WorkFlowEntity>().Where(e => e.Id == sheet.Owner).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.Global: owner = await CurrentContext.Set<GlobalSettingEntity>().Where(e => e.ConditonSheet == sheet.Id && e.ConditonField == field.Id).Select(e => e.Owner).ToListAsync(); break;
                case ReferenceType.Template:
                    return await CheckSheetReference(sheet, field);
                default: owner = new List<int>(); break;
            }
            // For example, a Resource reference on field "Amount" with three matching rows gives
            // "<localized Resource>: Amount (+3)".
            return owner.Any() ? string.Format("{0}: {1} (+{2})", _localizer.GetString(field.Reference.ToString()), field.Name, owner.Count.ToString()) : string.Empty;
        }
    }
}
