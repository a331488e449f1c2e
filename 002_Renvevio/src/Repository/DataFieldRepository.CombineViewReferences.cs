/*
 * Reports whether a data field is still referenced by a combined view, searching three places in
 * turn and returning a localized message naming one such view, or an empty string when none is
 * found.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
namespace Renvevio.Repository
{
    public partial class DataFieldRepository : RepositoryBase, IDataFieldRepository
    {
        public async Task<string> ReferenceChecking(DataFieldEntity field, DataSheetEntity sheet)
        {
            // The commas around the id keep field 1 from matching a list containing 12, since
            // ",1," is not inside ",12,".
            var owner = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking().Where(e => e.ReferenceFields.Contains(string.Format(",{0},", field.Id))).Select(e => e.Id).ToListAsync();
            if (owner.Any()==false)
            {
                // Searched only when no view lists the field id: fill expressions naming
                // "[sheet].[field]" yield their owning view ids.
                owner = await CurrentContext.Set<ViewCombineFillEntity>().AsNoTracking().Where(e => e.Expression.Contains(string.Format("[{0}].[{1}]",sheet.Name,field.Name))).Select(e => e.Owner).ToListAsync();
                if (owner.Any() == false)
                {
                    // Last fallback, checked only when neither earlier search matched.
                    owner = await CurrentContext.Set<ViewCombineSourceEntity>().AsNoTracking().Where(e => e.Filter.Contains(string.Format("[{0}].[{1}]", sheet.Name, field.Name))).Select(e => e.Owner).ToListAsync();
                }
                    
            }
                
            ViewCombineEntity vce = null;
            // Only one matching view is read, projecting just its id and native name for the
            // message.
            if (owner.Any())
                vce = await CurrentContext.Set<ViewCombineEntity>().AsNoTracking().Where(e => owner.Contains(e.Id)).Select(e => new ViewCombineEntity()
                {
                    Id = e.Id,
                    NativeName = e.NativeName
                }).AsNoTracking().FirstOrDefaultAsync();
            return vce == null ? string.Empty : _localizer.GetString(LoggingEvents.CheckFieldReference, CoreString.CombineView, vce.NativeName, field.Name);
        }
    }
}
