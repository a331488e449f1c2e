/*
 * Stages label creates, deletes, full updates and state-only patches on the context supplied
 * through the base class; none of these methods saves changes itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public class TemplateLabelRepository : RepositoryBase, ITemplateLabelRepository
    {
        public TemplateLabelRepository(ILogger<TemplateLabelRepository> logger, IDbContextProvider provider) : base(logger, provider) { }
        public async Task AddLabelAsync(TemplateLabelEntity entity)
        {
            // The Id comes from the generator before adding, so any Id the caller set is
            // overwritten.
            entity.Id = await CreateGenerator<TemplateLabelEntity>(1).NextAsync();
            await AddAsync(entity);
        }
        
        public async Task DeleteLabelAsync(TemplateLabelEntity entity)
        {
            Remove(entity);
            await Task.CompletedTask;
        }

        public async Task UpdateLabelAsync(TemplateLabelEntity entity)
        {
            var result = Update(entity);
            // Excluding Id, Owner and Seq keeps their stored values even if the incoming entity
            // holds different ones.
            result.Property(e => e.Id).IsModified = false;
            result.Property(e => e.Owner).IsModified = false;
            result.Property(e => e.Seq).IsModified = false;
            await Task.CompletedTask;
        }

        public async Task PatchTemplateLabelAsync(int id, int state)
        {
            var existingModel = await CurrentContext.Set<TemplateLabelEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            // An unknown id is ignored without error.
            if (existingModel != null)
            {
                // Any nonzero state means true, for example 2 gives true and 0 gives false.
                existingModel.State = state != 0;
                Update(existingModel).Property(e => e.State).IsModified = true;
            }
        }
    }
}
