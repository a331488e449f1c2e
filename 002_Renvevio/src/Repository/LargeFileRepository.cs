/*
 * Stores and reads large-file records through the shared CurrentContext inherited from
 * RepositoryBase. It can page through records, add one record, or bulk-create placeholder records
 * for an owner. New ids come from a generator made by CreateGenerator, which is asked for as many
 * ids as there are records to create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Renvevio.Repository
{
    public class LargeFileRepository: RepositoryBase,ILargeFileRepository
    {
        public LargeFileRepository(ILogger<LargeFileRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        public async Task<PagingResult<LargeFileEntity>> GetLargeFileList(LargeFilePagingRequest request)
        {
            var query = CurrentContext.Set<LargeFileEntity>().AsQueryable();

            // The projection copies only the listed columns, so Files and CreateDate keep their
            // default values in the returned entities.
            query = query.Select(e => new LargeFileEntity
            {
                Id = e.Id,
                Name = e.Name,
                Owner = e.Owner,
                Type = e.Type,
                Size = e.Size,
                FileType = e.FileType,
                Path = e.Path

            });

            var total = await query.CountAsync();

            // PageIndex is 1-based: PageIndex 3 with PageSize 20 skips 40 rows, and a PageIndex of
            // 0 or less clamps the skip to 0.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            // Ordering by Id keeps page boundaries consistent between calls.
            var items = await query.OrderBy(e => e.Id).Skip(skip).Take(request.PageSize).ToListAsync();
            return new PagingResult<LargeFileEntity>(request.PageIndex, request.PageSize, total, items);
        }

        public async Task AddLargeFile(LargeFileEntity entity)
        {

            var generator = CreateGenerator<LargeFileEntity>(1);
            entity.Id = await generator.NextAsync();

            Add(entity);
        }
        public async Task<IList<int>> CreateEmptyRecords(int n,int uid)
        {
            var generator = CreateGenerator<LargeFileEntity>(n);
            var createDate = DateTime.Now;
            // ToList runs the projection once, so each placeholder draws its id exactly once and
            // the returned ids match the queued entities; all of them share one CreateDate.
            var entities = Enumerable.Range(0, n).Select(e => new LargeFileEntity
            {
                Id = generator.Next(),
                Owner = uid,
                Type = int.MaxValue,
                Name = string.Empty,
                FileType = string.Empty,
                Size = 0,
                Files = null,
                Path = string.Empty,
                CreateDate=createDate
            }).ToList();

            await AddRangeAsync(entities);



            return entities.Select(e => e.Id).ToList();
        }

    }
}
