/*
 * Checks whether a data field is still used by a check or a warning. It returns a localized
 * message naming the first item that uses it, or an empty string when nothing does. Both methods
 * first look for the field's Id in a comma-wrapped ReferenceFields list. If that finds nothing,
 * they search text expressions for the "[sheet].[field]" token. The queries are read-only and load
 * only Id and Name.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;

namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        public async Task<string> MakeRefrumap(DataFieldEntity field, DataSheetEntity sheet)
        {
            // Wrapping the Id in commas, as ",12,", stops field 12 from matching inside ",112,".
            // The stored list must therefore carry commas on both sides of each Id.
            var dataspeccheck = await CurrentContext.Set<DataSpecCheckEntity>().AsNoTracking().Where(e => e.ReferenceFields.Contains(string.Format(",{0},", field.Id))).Select(e => new DataSpecCheckEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            if (dataspeccheck != null)
                return _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, dataspeccheck.Name, field.Name).ToString();
            // This fallback matches checks that use the field as value or sort field, or that name
            // it in filter text such as "[Sales].[Amount]".
            dataspeccheck = await CurrentContext.Set<DataSpecCheckEntity>().AsNoTracking().Where(e => e.ValueFieldId == field.Id || (e.SortFieldId == field.Id || e.Filter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name)))).Select(e => new DataSpecCheckEntity { Id = e.Id, Name = e.Name }).FirstOrDefaultAsync();
            return dataspeccheck != null ? _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Check, dataspeccheck.Name, field.Name).ToString() : string.Empty;
        }

        public async Task<string> MakeWarumap(DataFieldEntity field, DataSheetEntity sheet)
        {
            // Owner lookup runs in stages: ReferenceFields, then warning field expressions, then
            // source relation conditions. Each later stage runs only when the earlier ones found
            // no owner Ids.
            var owner = await CurrentContext.Set<WarningEntity>().AsNoTracking().Where(e => e.ReferenceFields.Contains(string.Format(",{0},", field.Id))).Select(e => e.Id).ToListAsync();
            if (!owner.Any())
            {
                owner = await CurrentContext.Set<WarningFieldEntity>().AsNoTracking().Where(e => e.Expression.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).ToListAsync();
                if (!owner.Any())
                {
                    owner = await CurrentContext.Set<WarningSourceRelationEntity>().AsNoTracking().Where(e => e.Condition.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).ToListAsync();
                }
            }
            var warning = CurrentContext.Set<WarningEntity>().AsNoTracking();
            // With no owners found, the warning's own filter text is searched. Otherwise the first
            // warning among the collected owner Ids is used.
            warning = !owner.Any() ? warning.Where(e => e.Filter.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name))) : warning.Where(e => owner.Contains(e.Id));
            warning = warning.Select(e => new WarningEntity() { Id = e.Id, Name = e.Name });
            var warningentity = await warning.AsNoTracking().FirstOrDefaultAsync();
            return warningentity != null ? _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.Warning, warningentity.Name, field.Name).ToString() : string.Empty;
        }
    }
}
