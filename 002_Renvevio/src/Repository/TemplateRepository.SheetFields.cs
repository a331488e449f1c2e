/*
 * Finds the owner of one data field, then returns every field sharing that owner that is not
 * hidden, ordered by Seq, untracked.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        public async Task<IList<DataFieldEntity>> GetSheetFields(int id)
        {
            // If no field has this id, the owner comes back as its default value and the next
            // query filters on that.
            var tableId = await CurrentContext.Set<DataFieldEntity>()
                .Where(e => e.Id == id)
                .Select(e => e.Owner)
                .FirstOrDefaultAsync();

            // Rows whose Hide is not true are kept; AsNoTracking means changes made to the
            // returned entities are not tracked for saving.
            return await CurrentContext.Set<DataFieldEntity>()
                .Where(e => e.Owner == tableId && e.Hide != true)
                .OrderBy(e => e.Seq)
                .AsNoTracking()
                .ToListAsync();
        }
    }
}
