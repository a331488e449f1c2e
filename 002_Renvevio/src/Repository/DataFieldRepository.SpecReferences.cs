/*
 * Finds whether any combo, list, check rule, user function or template spec still refers to a
 * given data field. Each check queries its entity sets without tracking, projects only the columns
 * it needs and takes the first match. The string checks return a localized message naming the
 * referencing spec and the field, or an empty string when none is found. A reference is found by
 * the field id or by the text "[sheet].[field]" inside filter and expression strings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository {
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        private async Task<string> CheckComboReference(DataFieldEntity field, DataSheetEntity sheet)
        {
            // The field id is wrapped in commas, so field 12 matches ",3,12,40," but not ",112,".
            // A list stored without leading and trailing commas would miss its first or last
            // entry.
            var c = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking().Where(
                    e => e.ReferenceFields.Contains(String.Format(",{0},", field.Id))).Select(
                    e => new DataSpecComboEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            if (c != null) 
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Combo, c.Name, field.Name);
            }
            // Only runs when no combo lists the field. It then checks the value and sort id
            // columns, and filter text naming the field by sheet and field name.
            var x = await CurrentContext.Set<DataSpecComboEntity>().AsNoTracking().Where(
                e => e.ValueFieldId == field.Id || e.SortFieldId == field.Id
                || e.Filter.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name)) 
                ).Select(
                e => new DataSpecComboEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            return (x != null) ? _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Combo, x.Name, field.Name) : string.Empty;
        }

        private async Task<string> CheckListReference(DataFieldEntity field, DataSheetEntity sheet)
        {
            var c = await CurrentContext.Set<DataSpecListEntity>().AsNoTracking().Where(
                    e => e.ReferenceFields.Contains(String.Format(",{0},", field.Id))).Select(
                    e => new DataSpecListEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            if (c != null) 
            {
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.List, c.Name, field.Name);
            }
            // Owner is the id of the list whose field expression names this field. It is 0 when no
            // expression matches, because FirstOrDefaultAsync yields the default value.
            var owner = await CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking().Where(
                e => e.Expression.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name))
                ).Select(e => e.Owner).FirstOrDefaultAsync();
            var query = CurrentContext.Set<DataSpecListEntity>().AsNoTracking();
            // With an owner, only that list is looked up and filters are not searched. Without
            // one, lists are searched by filter text.
            query = (owner == 0) ?  
                query.Where(e => e.Filter.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name)))    
                : query.Where(e => e.Id == owner);
            var x = await query.Select(
                e => new DataSpecListEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            return (x != null) ? _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.List, x.Name, field.Name) : string.Empty;
        }

        private async Task<string> CheckRuleReference(DataFieldEntity field, DataSheetEntity sheet)
        {
            var x = await CurrentContext.Set<DataSpecCheckEntity>().AsNoTracking().Where(
                e => e.Filter.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name))
                ).Select(e => new DataSpecCheckEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
                if (x != null) 
                {
                    return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, x.Name, field.Name);
                }
                // A user function whose expression names the field is reported with the same Check
                // label as a rule.
                var d = await CurrentContext.Set<DataSpecUdfEntity>().AsNoTracking().Where(
                    e => e.Expression.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name))
                    ).Select(e => new DataSpecUdfEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
                    return (d != null) ? _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, d.Name, field.Name) : string.Empty;
        }

        private async Task<TemplateFieldSpecEntity> CheckTemplate(DataFieldEntity field, DataSheetEntity sheet) 
        {
            // Templates on the field's own sheet are excluded by the TableId test. A match comes
            // back with only Id set.
            var x = await CurrentContext.Set<TemplateFieldSpecEntity>().AsNoTracking().Where(
                e => (e.ExeExpression.Contains(String.Format("[{0}].[{1}]", sheet.Name, field.Name)) 
                || e.FrameField == field.Id)
                && e.TableId != sheet.Id
                ).Select(e => new TemplateFieldSpecEntity { Id = e.Id }).FirstOrDefaultAsync();
               return (x != null) ? x : null;
        }
    }
}
