/*
 * Keeps a tree of categories grouped by parent id and type, where each node has a sibling order
 * (Seq) and a slash-terminated path of ancestor ids, and serves paged lists of templates,
 * workflows and roles filtered by owning category. Adding a category places it after its last
 * sibling and builds its path from its parent's path. Moving a category renumbers the other
 * siblings around the requested slot and rewrites the paths of every node under its old path. The
 * listing methods share one pattern: optional filters, a fixed order, a total count, then a
 * skip/take page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public class CategoryRepository : RepositoryBase, ICategoryRepository
    {
        public CategoryRepository(ILogger<RepositoryBase> logger, IDbContextProvider provider) : base(logger, provider) { }

        public async Task AddCategoryAsync(CategoryEntity entity)
        {
            // Finds the sibling with the highest Seq under the same parent and type, projecting
            // only Id and Seq.
            var parent = await EntityQuery<CategoryEntity>()
            .Where(e => e.ParentId == entity.ParentId && e.Type == entity.Type)
            .OrderByDescending(e => e.Seq)
            .Select(e => new CategoryEntity { Id = e.Id, Seq = e.Seq })
            .FirstOrDefaultAsync();

            // The new category goes last: siblings numbered 0 to 4 give Seq 5, and no siblings
            // give 0.
            entity.Seq = parent is null ? 0 : parent.Seq + 1;
            // The id is generated before the path is built, because the path ends with the node's
            // own id.
            entity.Id = await CreateGenerator<CategoryEntity>(1).NextAsync();

            // A negative ParentId marks a root, whose path is just its own id, for example "7/".
            if (entity.ParentId < 0)
            {
                entity.FullPath = GeneratePath(String.Empty, entity.Id);
            }
            else
            {
                // The child path is the parent path plus the new id, so parent "3/" and id 7 give
                // "3/7/".
                var selfParent = await EntityQuery<CategoryEntity>()
                .Where(e => e.Id == entity.ParentId)
                .Select(e => new CategoryEntity { Id = e.Id, FullPath = e.FullPath })
                .FirstOrDefaultAsync(); //父节点必须存在

                entity.FullPath = GeneratePath(selfParent.FullPath, entity.Id);
            }

            Add(entity);
            _logger.LogInformation($"add 1 entity {typeof(CategoryEntity)},identity = {entity.Id}");
        }

        public async Task UpdateCategoryPositionAsync(CategoryEntity entity)
        {
            var others = await EntityQuery<CategoryEntity>()
              .Where(e => e.ParentId == entity.ParentId && e.Type == entity.Type && e.Id != entity.Id)
              .OrderBy(e => e.Seq)
              .ToListAsync();

            var seq = 0;

            // Negative positions clamp to 0. The loop skips the slot equal to entity.Seq, so
            // siblings A, B, C with requested Seq 1 become 0, 2, 3. A Seq past the sibling count
            // leaves the siblings at 0 to n-1.
            entity.Seq = Math.Max(0, entity.Seq);

            foreach (var other in others)
            {
                if (seq == entity.Seq) { seq++; }

                other.Seq = seq++;
            }
        }

        /// <summary>
        /// Moves the entity under another parent, places it among the new siblings, and rewrites
        /// the paths of the entity and all of its descendants.
        /// </summary>
        public async Task UpdateCategoryPositionAsync(CategoryEntity entity, CategoryEntity parent)
        {
            var others = await EntityQuery<CategoryEntity>()
               .Where(e => e.ParentId == parent.Id && e.Type == entity.Type && e.Id != entity.Id) //改变父路径
               .OrderBy(e => e.Seq)
               .ToListAsync();

            var seq = 0;
            entity.ParentId = parent.Id;
            entity.Seq = Math.Max(0, entity.Seq);

            foreach (var other in others)
            {
                if (seq == entity.Seq) { seq++; }

                other.Seq = seq++;
            }

            // The old path must be captured before it is overwritten, because it is needed to find
            // the descendants and to cut their prefix.
            var oldPath = entity.FullPath;
            entity.FullPath = GeneratePath(parent.FullPath, entity.Id);

            // Descendants are found by prefix match on the old path, and each kept path ends with
            // a slash.
            var subordinates = await EntityQuery<CategoryEntity>()
              .Where(e => e.Id != entity.Id && e.Type == entity.Type && e.FullPath.StartsWith(oldPath))
              .ToListAsync();

            // With old path "3/7/" and new path "5/7/", a descendant "3/7/9/" keeps its suffix
            // "9/" and becomes "5/7/9/".
            subordinates.ForEach(e => e.FullPath = entity.FullPath + e.FullPath.Substring(oldPath.Length).TrimStart('/'));
        }

        public async Task<PagingResult<TemplateEntity>> GetTemplateList(CategoryRequest request, Expression<Func<TemplateEntity, bool>> filter)
        {
            var query = EntityQuery<TemplateEntity>(false);

            if (filter != null) { query = query.Where(filter); }
            // Cid 0 means any owner and Type -1 means any type, so either filter is skipped.
            if (request.Cid != 0) { query = query.Where(t => t.Owner == request.Cid); }
            if (!String.IsNullOrWhiteSpace(request.Filter)) { query = query.Where(t => t.Name.Contains(request.Filter)); }
            if (request.Type != -1) { query = query.Where(t => t.Type == request.Type); }

            // When listing across owners, results are sorted by owner first so each owner's
            // templates stay together in Seq order.
            query = request.Cid != 0 ? query.OrderBy(t => t.Seq) : query.OrderBy(t => t.Owner).ThenBy(t => t.Seq);

            var total = await query.CountAsync();

            // PageIndex is 1-based: page 3 with size 20 skips 40 rows, and an index of 0 or less
            // skips none.
            var number = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var list = await query.Skip(number).Take(request.PageSize).ToListAsync();

            return new PagingResult<TemplateEntity>(request.PageIndex, request.PageSize, total, list);
        }
        public async Task<PagingResult<WorkFlowEntity>> GetWorkFlowList(CategoryRequest request)
        {
            var query = EntityQuery<WorkFlowEntity>();

            if (request.Cid != 0) { query = query.Where(t => t.Owner == request.Cid); }
            if (!String.IsNullOrWhiteSpace(request.Filter)) { query = query.Where(t => t.Name.Contains(request.Filter)); }
            if (request.Type != -1) { query = query.Where(t => t.Type == request.Type); }

            query = query.OrderBy(t => t.Id);

            var total = await query.CountAsync();

            var number = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var list = await query.Skip(number).Take(request.PageSize).ToListAsync();

            // When Activity is not -1, the whole activity table is loaded and grouped in memory,
            // so each workflow on the page gets its own activities in Id order.
            if (request.Activity != -1)
            {
                //工作流附加节点是很小的
                var all = await EntityQuery<WorkFlowActivityEntity>().ToListAsync();
                foreach (var item in list)
                {
                    item.NodeDataArray = all.Where(e => e.Owner == item.Id).OrderBy(e => e.Id).ToList();
                }
            }

            return new PagingResult<WorkFlowEntity>(request.PageIndex, request.PageSize, total, list);
        }

        public async Task<PagingResult<RoleEntity>> GetRoleList(CategoryRequest request)
        {
            var query = EntityQuery<RoleEntity>();

            if (request.Cid != 0) { query = query.Where(t => t.Owner == request.Cid); }
            if (!String.IsNullOrWhiteSpace(request.Filter)) { query = query.Where(t => t.Name.Contains(request.Filter)); }
            if (request.Type != -1) { query = query.Where(t => t.Type == request.Type); }

            query = query.OrderBy(t => t.Id);

            var total = await query.CountAsync();

            var number = Math.Max(0, (request.PageIndex - 1) * request.PageSize);

            var list = await query.Skip(number).Take(request.PageSize).ToListAsync();

            return new PagingResult<RoleEntity>(request.PageIndex, request.PageSize, total, list);
        }

        public async Task<IList<CategoryEntity>> GetCategoryListAsync(Expression<Func<CategoryEntity, bool>> predicate)
        {
            // Sorting by ParentId then Seq puts siblings next to each other in display order, and
            // the projection loads only the tree columns.
            var query = CurrentContext.Set<CategoryEntity>().AsNoTracking();

            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            query = query.OrderBy(e => e.ParentId).ThenBy(e => e.Seq)
            .Select(e => new CategoryEntity { Id = e.Id, ParentId = e.ParentId, Seq = e.Seq, Name = e.Name, State = e.State, FullPath = e.FullPath, Type = e.Type });

            return await query.ToListAsync();
        }


        /// <summary>
        /// An empty prefix or one ending in "/" gets "id/" appended, and any other prefix gets a
        /// slash first, so "3" and 7 give "3/7/".
        /// </summary>
        static string GeneratePath(string prev, int id)
        {
            if (String.IsNullOrEmpty(prev) || prev.EndsWith('/')) { return $"{prev}{id}/"; }
            return $"{prev}/{id}/";
        }

    }


}
