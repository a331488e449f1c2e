/*
 * Reads, creates, updates and deletes a list specification together with its sources, relations
 * and columns, plus the summary row that points at it by spec id and type. Creation takes ids for
 * the list and every child from one generator sized to their total, and takes the summary id from
 * a separate generator. Updating compares child ids held in the database with the incoming
 * collections to decide what to remove, update or add. Deletion removes the summary rows, the
 * children held on the passed entity and the list itself.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
namespace Renvevio.Repository
{
    public partial class DataSpecRepository : RepositoryBase, IDataSpecRepository
    {

        #region IRepository 实现

        /// <summary>
        /// Returns null when no list has this id. Otherwise the children are loaded by Owner in
        /// three separate queries with the same tracking flag, columns ordered by Seq and the
        /// others by Id.
        /// </summary>
        public async Task<DataSpecListEntity> GetListEntityAsync(int id, bool tracking)
        {
            var entity = await EntityQuery<DataSpecListEntity>(tracking).FirstOrDefaultAsync(e => e.Id == id);
            if (entity != null)
            {
                entity.Sources = await EntityQuery<DataSpecListSourceEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Id).ToListAsync();
                entity.Relations = await EntityQuery<DataSpecListRelationEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Id).ToListAsync();
                entity.Columns = await EntityQuery<DataSpecListFieldEntity>(tracking).Where(e => e.Owner == id).OrderBy(e => e.Seq).ToListAsync();
            }
            return entity;
        }

        public async Task AddEntityAsync(DataSpecListEntity entity)
        {
            // One id is for the list itself and one for each child. For example, 3 columns, 2
            // sources and no relations size the generator at 6: the first id goes to the list and
            // the next five to the children.
            int count = 1;
            if (entity.Columns != null)
                count += entity.Columns.Count;
            if (entity.Sources != null)
                count += entity.Sources.Count;
            if (entity.Relations != null)
                count += entity.Relations.Count;

            var identifier = this.CreateGenerator<DataSpecSummaryEntity>(1);
            var generator = this.CreateGenerator<DataSpecListEntity>(count);

            // The list id has to be assigned first, because the summary copies it into SpecId and
            // every child copies it into Owner.
            entity.Id = await generator.NextAsync();
            var summary = new DataSpecSummaryEntity()
            {
                Id = await identifier.NextAsync(),
                Type = entity.Type,
                SpecId = entity.Id,
                Name = entity.Name
            };

            await AddAsync(summary);
            await AddAsync(entity);
            var columns = entity.Columns;
            if (columns != null && columns.Any())
            {
                // Columns are numbered 1, 2, 3 in the order they appear in the collection.
                int seq = 1;
                // All with a predicate that always returns true is used only to visit each
                // element; returning false would stop the walk early.
                columns.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    e.Seq = seq++;
                    return true;
                });
                AddRange(columns);
            }
            var sources = entity.Sources;
            if (sources != null && sources.Any())
            {
                sources.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                AddRange(sources);
            }
            var relations = entity.Relations;
            if (relations != null && relations.Any())
            {
                relations.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                AddRange(relations);
            }

        }

        public async Task DeleteEntityAsync(DataSpecListEntity entity)
        {
            // Summary rows are matched by SpecId and Type and projected to instances carrying only
            // the Id, so removal works by key without loading full rows.
            var summarys = CurrentContext.Set<DataSpecSummaryEntity>()
                .Where(p => p.SpecId == entity.Id && p.Type == entity.Type)
                .Select(s => new DataSpecSummaryEntity() { Id = s.Id });
            RemoveRange(summarys);
            // Only the children present on the passed entity are removed, so it should be loaded
            // with them, for example through GetListEntityAsync.
            RemoveRange(entity.Sources);
            RemoveRange(entity.Relations);
            RemoveRange(entity.Columns);
            RemoveRange(new object[] { entity });
            _logger.LogInformation($"remove 1 entity {typeof(DataSpecListEntity)} ,identity =  {entity.Id}");
            // Nothing here is awaited, so the completed task only satisfies the async signature.
            await Task.CompletedTask;
        }

        public async Task UpdateEntityAsync(DataSpecListEntity entity)
        {
            // Columns are renumbered from 0 in their current order before the compare, so updated
            // and new columns both carry the new order.
            int seq = 0;
            foreach (var f in entity.Columns)
            {
                f.Seq = seq++;
            }

            var summary = await CurrentContext.Set<DataSpecSummaryEntity>().Where(p => p.SpecId == entity.Id && p.Type == entity.Type).FirstOrDefaultAsync();
            // The summary is renamed only when the list name has changed.
            if (summary.Name != entity.Name)
            {
                summary.Name = entity.Name;
                Update(summary);
            }


            // A child with Id 0 is new. For example, 2 new columns and 1 new source size the
            // generator at 3.
            int createCount = entity.Columns.Count(e => e.Id == 0) + entity.Sources.Count(e => e.Id == 0) + entity.Relations.Count(e => e.Id == 0);
            var generator = this.CreateGenerator<DataSpecListEntity>(createCount);

            // update columns
            var originColumns = await CurrentContext.Set<DataSpecListFieldEntity>()
               .Where(e => e.Owner == entity.Id)
               .Select(e => e.Id)
               .ToListAsync();
            // Database ids not among the incoming nonzero ids are removed. For example, with 10,
            // 11 and 12 stored and incoming 11 plus a 0: 10 and 12 are removed, 11 is updated and
            // the new column gets a generated id.
            RemoveRange(originColumns.Except(entity.Columns.Where(e => e.Id != 0).Select(e => e.Id).ToList()).Select(id => new DataSpecListFieldEntity() { Id = id }));
            // Only ids already stored are updated, so a nonzero id that is not in the database is
            // neither updated nor added.
            UpdateRange(entity.Columns.Where(e => originColumns.Contains(e.Id)).ToList());
            var newColumns = entity.Columns.Where(e => e.Id == 0).ToList();
            if (newColumns.Any())
            {
                newColumns.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(newColumns);
            }



            // update sources
            var originSources = await CurrentContext.Set<DataSpecListSourceEntity>()
               .Where(e => e.Owner == entity.Id)
               .Select(e => e.Id)
               .ToListAsync();
            // Sources go through the same compare of removed, kept and new ids as the columns.
            RemoveRange(originSources.Except(entity.Sources.Where(e => e.Id != 0).Select(e => e.Id).ToList()).Select(id => new DataSpecListSourceEntity() { Id = id }));
            UpdateRange(entity.Sources.Where(e => originSources.Contains(e.Id)).ToList());
            var newSources = entity.Sources.Where(e => e.Id == 0).ToList();
            if (newSources.Any())
            {
                newSources.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(newSources);
            }


            // update relations
            var originRelations = await CurrentContext.Set<DataSpecListRelationEntity>()
              .Where(e => e.Owner == entity.Id)
              .Select(e => e.Id)
              .ToListAsync();
            // Relations go through the same compare and draw from the same generator as the other
            // children.
            RemoveRange(originRelations.Except(entity.Relations.Where(e => e.Id != 0).Select(e => e.Id).ToList()).Select(id => new DataSpecListRelationEntity() { Id = id }));
            UpdateRange(entity.Relations.Where(e => originRelations.Contains(e.Id)).ToList());
            var newRelations = entity.Relations.Where(e => e.Id == 0).ToList();
            if (newRelations.Any())
            {
                newRelations.All(e =>
                {
                    e.Id = generator.Next();
                    e.Owner = entity.Id;
                    return true;
                });
                await AddRangeAsync(newRelations);
            }

            // CreateUser and CreateDate are excluded from the update so the stored creation values
            // are kept.
            var entry = Update(entity);
            entry.Property(e => e.CreateUser).IsModified = false;
            entry.Property(e => e.CreateDate).IsModified = false;
        }

        /// <summary>
        /// 输出定义获取字段信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<IList<DataSpecListFieldEntity>> GetFieldSpecOutput(int id)
        {
            // The id is a summary id with type 3. If no such summary exists, listId becomes 0 and
            // the query below looks for columns owned by 0.
            int listId = await CurrentContext.Set<DataSpecSummaryEntity>().Where(e => e.Id == id && e.Type == 3).Select(e => e.SpecId).FirstOrDefaultAsync();
            // Hidden columns are left out, and the columns are read without tracking and ordered
            // by Seq.
            return await CurrentContext.Set<DataSpecListFieldEntity>().AsNoTracking().Where(e => e.Owner == listId && !e.Hide).OrderBy(e => e.Seq).ToListAsync();
        }

        #endregion
    }

}
