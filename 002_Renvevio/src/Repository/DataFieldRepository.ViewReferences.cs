/*
 * Checks whether any view still uses a data field and returns a localized message naming the first
 * such view, or an empty string when none does. Lookups run in order, each only when the earlier
 * ones found nothing: view reference lists, view field expressions, source relation conditions,
 * and finally view filters.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Zennemex.Renvevio.Sql;
using Renvevio.Logging;
using Renvevio.DomainModels;

namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, Interfaces.IDataFieldRepository
    {
        public async Task<string> CheckFieldReference(DataSheetEntity sheet, DataFieldEntity field)
        {
            var context = CurrentContext.Set<ViewEntity>();

            // Reference lists are matched with the id wrapped in commas, so field 7 matches ",7,"
            // but not ",17,".
            var owner = await context.AsNoTracking().Where(e => e.ReferenceFields.Contains(string.Format(",{0},", field.Id))).Select(e => e.Id).ToListAsync();

            if (!owner.Any())
            {
                // Expressions are searched for the bracketed token, e.g. sheet Orders and field
                // Total give "[Orders].[Total]".
                owner = await CurrentContext.Set<ViewFieldEntity>().AsNoTracking().Where(e => e.Expression.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name)))
                    .Select(e => e.Owner)
                    .ToListAsync();
            }

            if (!owner.Any())
            {
                owner = await CurrentContext.Set<ViewSourceRelationEntity>().AsNoTracking().Where(e => e.Condition.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name)))
                    .Select(e => e.Owner)
                    .ToListAsync();
            }

            var model = context.AsNoTracking();

            if (!owner.Any())
            {
                model = model.Where(e => e.Filter.Contains(string.Format(@"[{0}].[{1}]", sheet.Name, field.Name)));
            }
            else
            {
                // Owners gathered by any earlier lookup are matched against view ids.
                model = model.Where(e => owner.Contains(e.Id));
            }

            model = model.Select(e => new ViewEntity { Id = e.Id, NativeName = e.NativeName });

            // No ordering is applied, so when several views match, which one is reported is not
            // fixed.
            var view = await model.AsNoTracking().FirstOrDefaultAsync();

            // An empty result tells the caller the field is unreferenced.
            var data = view != null ? _localizer.GetString(LoggingEvents.CheckFieldReference, DomainModels.CoreString.View, view.NativeName, field.Name) : string.Empty;

            return data;
        }
    }
}
