/*
 * Stores and queries small-file records in Entity Framework Core through a base repository that
 * supplies CurrentContext, Add, Update, Remove and an id generator. Write methods stage changes by
 * handing entities to those base helpers, and new records get their Id from the generator before
 * being added. Reads build LINQ queries on CurrentContext, applying request filters only when
 * their values are set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public class SmallFileRepository: RepositoryBase, ISmallFileRepository
    {

        public SmallFileRepository(ILogger<SmallFileRepository> logger, IDbContextProvider provider)
            : base(logger, provider)
        {

        }

        public async Task AddSmallFile(SmallFileEntity entity)
        {
            // A generator is created for exactly one id, and the Id is assigned before Add so the
            // entity is staged with its final key.
            entity.Id = await this.CreateGenerator<SmallFileEntity>(1).NextAsync();
            this.Add(entity);
        }
        public async Task<SmallFileEntity> GetSmallFileById(int id)
        {
            return await CurrentContext.Set<SmallFileEntity>().FirstOrDefaultAsync(e => e.Id == id);
        }
        /// <summary>
        /// Despite the name, this also filters by Type unless it is -1 and by Owner only when
        /// positive; if several rows remain, the newest CreateDate wins, and null is returned when
        /// none match.
        /// </summary>
        public async Task<SmallFileEntity> GetSmallFileById(SmallFilePagingRequest request)
        {
            var result = CurrentContext.Set<SmallFileEntity>().AsQueryable();
            if (request.Type != -1)
            {
                result = result.Where(e => e.Type == request.Type);
            }
            if (request.Owner > 0)
            {
                result = result.Where(e => e.Owner == request.Owner);
            }
            result = result.Where(e => e.Id == request.Id);
            result = result.OrderByDescending(e => e.CreateDate);
            return await result.FirstOrDefaultAsync();
        }
        public async Task UpdateSmallFile(SmallFileEntity entity)
        {
            this.Update(entity);
            await Task.CompletedTask;
        }
        public async Task DeleteSmallFile(SmallFileEntity entity)
        {
            this.Remove(entity);
            _logger.LogInformation($"remove 1 entity {typeof(SmallFileEntity)} ,identity =  {entity.Id}");
            await Task.CompletedTask;
        }

        public async Task<PagingResult<SmallFileEntity>> GetSmallFileList(SmallFilePagingRequest request)
        {
            var query = CurrentContext.Set<SmallFileEntity>().AsQueryable();
            // 查询检索
            if (request.Type != -1)
            {
                query = query.Where(e => e.Type == request.Type);
            }
            // The projection copies only these six columns, so listed entities carry default
            // values for everything else, such as CreateDate and Files.
            query = query.Select(e=> new SmallFileEntity
            {
                Id = e.Id,
                Name = e.Name,
                Owner = e.Owner,
                Type = e.Type,
                Size = e.Size,
                FileType = e.FileType
            }); 
            // Counting runs after filtering but before Skip and Take, so total covers every match,
            // not just this page.
            var total = await query.CountAsync();
            // Example: PageIndex 3 with PageSize 20 skips 40 rows; PageIndex 0 gives -20, which is
            // clamped to 0.
            var offset = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var result = await query.Skip(offset).Take(request.PageSize).ToListAsync();
            return new PagingResult<SmallFileEntity>(request.PageIndex, request.PageSize, total, result);
        }

        public async Task<IList<SmallFileEntity>> GetWorkingSetting(System.Linq.Expressions.Expression<Func<SmallFileEntity, bool>> predicate)
        {
            return await CurrentContext.Set<SmallFileEntity>().AsQueryable().Where(predicate).ToListAsync();
        }

        public async Task UpdateWorkSettings(List<SmallFileEntity> entity)
        {

            // One generator sized to the number of new items serves every new item in the loop
            // below.
            var newCount = entity.Count(e => e.Id == 0);
            var generator = this.CreateGenerator<SmallFileEntity>(newCount);

            foreach (var item in entity)
            {
                if (item.Id == 0)
                {
                    item.Id = await generator.NextAsync();
                    this.Add(item);
                }
                else
                {
                    // Existing items have only these four properties flagged as modified, so their
                    // other columns are not written by this update.
                    CurrentContext.Entry(item).Property(e => e.Files).IsModified = true;
                    CurrentContext.Entry(item).Property(e => e.FileType).IsModified = true;
                    CurrentContext.Entry(item).Property(e => e.Name).IsModified = true;
                    CurrentContext.Entry(item).Property(e => e.Size).IsModified = true;
                }
            }

        }
    }
}
