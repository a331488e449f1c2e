/*
 * Serves an authenticated JSON API over hierarchical categories: reading one category, creating,
 * JSON-Patch updates that rename, reorder or move a node, guarded deletion, and tree or list views
 * of the items owned by categories. Each mutating action validates input and checks for conflicts
 * through the category repository. It then stages the change together with a system log entry and
 * commits both with a single SaveAsync call, so a failed save is reported as a server error for
 * the whole operation. The tree endpoints share GetCategoryFilter to decide which categories to
 * load. They let the repository arrange those categories into a tree, map them to node resources
 * and, when asked, attach the owned items with a breadth-first walk.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApplication.Filters;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs a Bearer token and passes through the token and known-exception filters
    /// declared here; create, update and delete also carry the designer filter.
    /// </summary>
    [ApiController]
    [Route("api/v1/categorys")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class CategoryController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// All data access goes through this repository: lookups, existence checks, staged adds and
        /// removes, system logs, and the SaveAsync call that ends each mutating action.
        /// </summary>
        private readonly ICategoryRepository _repository;
        public CategoryController(ILogger<CategoryController> logger, IStringLocalizer stringLocalizer, ICategoryRepository repository, IMapper mapper)
        {
            _logger = logger;
            _stringLocalizer = stringLocalizer;
            _repository = repository;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取分类
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <returns></returns>
        [HttpGet("{id}", Name = nameof(GetCategory))]
        public async Task<IActionResult> GetCategory(int id)
        {
            var item = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id);
            // A row whose Id is below zero is reported as not found even when it exists, so such
            // categories cannot be read through this route.
            if (item == null || item.Id < 0)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            var resource = _mapper.Map<CategoryResource>(item);

            return Ok(resource);
        }

        /// <summary>
        /// 新建分类
        /// </summary>
        /// <param name="resource">分类</param>
        /// <param name="accessor">访问上下文</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost()]
        public async Task<IActionResult> CreateCategory([FromBody] CategoryAddResource resource, [FromServices] IUserContextAccessor accessor)
        {
            // Rejects any Type that is not a CategoryType member, and also rejects the value 1
            // explicitly, so categories of that type cannot be created through this endpoint.
            if (!Enum.IsDefined(typeof(CategoryType), resource.Type) || resource.Type == 1)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var entity = _mapper.Map<CategoryEntity>(resource);
            // Server-owned fields overwrite whatever the client sent: Id is reset to 0, the
            // category starts enabled, the creator comes from the authenticated user context and
            // the creation date is the server's local time.
            entity.Id = 0;
            entity.State = true;
            entity.CreateUser = accessor.UserContext.Id;
            entity.CreateDate = DateTime.Now;

            // A ParentId of zero or less is normalised to -1, the same root value that
            // UpdateCategory uses for its root parent and that GetCategoryFilter tests with
            // ParentId < 0.
            if (entity.ParentId <= 0)
            {
                entity.ParentId = -1;
            }
            else if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == entity.ParentId && e.Type == entity.Type))
            {
                // CheckConflictAsync is used here as an existence test. The request fails when no
                // category has that id with the same Type, so a parent of another type counts as
                // missing and a tree never mixes types.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.ParentCategory));
            }

            // Because entity.Id is still 0 here, the Id clause excludes no stored row, and this
            // becomes a per-type name uniqueness check: "Forms" may exist once among Template
            // categories and once among Role categories.
            if (await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id != entity.Id && e.Name == entity.Name && e.Type == entity.Type))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Category));
            }

            // The add and the log entry below are only staged; they reach the store together when
            // SaveAsync runs.
            await _repository.AddCategoryAsync(entity);

            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Category),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // A save result of zero or less is treated as failure and answered with a server error
            // instead of 201.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Category));
            }
            var result = _mapper.Map<CategoryResource>(entity);
            // Answers 201 with a Location header built from the GetCategory route and the entity's
            // id, and returns the mapped resource as the body.
            return CreatedAtRoute(nameof(GetCategory), new { entity.Id }, result);
        }

        /// <summary>
        /// 更新分类
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <param name="patchdoc">分类</param>
        /// <param name="validator">校验器</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}")]
        public async Task<IActionResult> UpdateCategory(int id, [FromBody] JsonPatchDocument<CategoryUpdateResource> patchdoc, [FromServices] FluentValidation.IValidator<CategoryUpdateResource> validator)
        {
            // Negative ids are rejected up front, while id 0 goes on to the lookup and can only
            // fail there as not found.
            if (patchdoc == null || id < 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var entity = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            // The patch is applied to a resource mapped from the stored entity, not to the entity
            // itself. Fields the document leaves alone keep their stored values, so the
            // comparisons below see only what the client changed.
            var patch = _mapper.Map<CategoryUpdateResource>(entity);
            patchdoc.ApplyTo(patch);
            // Only the first validation error is returned, and it comes back as 409 rather than
            // 400.
            var rules = validator.Validate(patch);
            if (!rules.IsValid)
            {
                return Conflict($"{rules.Errors.First().ToString()}");
            }

            // Only one kind of change is applied per request, tested in this order: rename,
            // reorder under the same parent, move to another parent. A patch that both renames and
            // moves only renames, and one that changes none of Name, ParentId or Seq gets 400.
            if (patch.Name != entity.Name)
            {
                // The name must be unique within the category's Type, and the category's own row
                // is excluded so it cannot clash with itself.
                if (await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id != entity.Id && e.Type == entity.Type && e.Name == patch.Name))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Category));
                }
                entity.Name = patch.Name;
            }
            //同级位置调整
            else if (patch.ParentId == entity.ParentId && patch.Seq != entity.Seq)
            {
                entity.Seq = patch.Seq;
                // For a reorder only the new Seq is handed to the repository; a move below also
                // passes the target parent.
                await _repository.UpdateCategoryPositionAsync(entity);
            }
            else if (patch.ParentId != entity.ParentId)
            {
                //分类父节点目录
                CategoryEntity parent = null;
                if (patch.ParentId > 0)
                {
                    // The projection loads only Id, Type and FullPath, which are all the type
                    // check, the cycle check and the move need.
                    System.Linq.Expressions.Expression<Func<CategoryEntity, CategoryEntity>> expressparent = x => new CategoryEntity { Id = x.Id, Type = x.Type, FullPath = x.FullPath };
                    parent = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == patch.ParentId, expressparent);
                    // A missing parent or one of a different Type gives 404 here, whereas
                    // CreateCategory answers the same situation with 409.
                    if (parent == null || parent.Type != entity.Type)
                    {
                        return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.ParentCategory));
                    }
                }
                else
                {
                    // A ParentId of zero or less means moving to the root. An in-memory parent
                    // with Id -1 and an empty FullPath is built so the repository always receives
                    // a parent object.
                    parent = new CategoryEntity { Id = -1, FullPath = string.Empty /*Parent为根目录*/ };
                }
                // Cycle guard: the target parent's FullPath is parsed into ids, and the move is
                // refused if this category is among them. For example, category 5 cannot move
                // under category 12 when 12's path parses to 1, 5, 12. The root parent skips the
                // check.
                if (parent.Id > 0 && parent.FullPath.SplitAndParseNumber().Any(s => s == entity.Id))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotChangeCategoryToSubset, CoreString.Category));
                }
                // On a move the Seq from the same patch is also applied, giving the category's
                // position under its new parent.
                entity.Seq = patch.Seq;
                await _repository.UpdateCategoryPositionAsync(entity, parent);
            }
            else
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            //写入日志
            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Category),
                ObjectId = id,
                ObjectName = entity.Name
            };
            // The log is staged next to the position or name change, so both are committed by the
            // single save below.
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() < 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Category));
            }

            //返回值
            var resource = _mapper.Map<MixTreeNodeResource>(entity);
            // The update answers with a tree-node resource, not the CategoryResource returned by
            // GetCategory and CreateCategory.
            return Ok(resource);
        }

        /// <summary>
        /// 删除分类
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCategory(int id)
        {
            var entity = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id, null, true);
            // As in GetCategory, a negative Id is reported as not found, so such categories cannot
            // be deleted here.
            if (entity == null || entity.Id < 0)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            //校验是否存在子级节点
            if (await _repository.CheckConflictAsync<CategoryEntity>(e => e.ParentId == entity.Id && e.Type == entity.Type))
            {
                // Deletion is refused while child categories of the same Type exist, so a subtree
                // has to be removed from the leaves upward.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasChildrenNode));
            }

            // Each supported type checks its own item table for rows whose Owner is this category
            // and refuses deletion if any remain. A Type not listed here falls to the default
            // branch and gets a bare 400 with no message.
            CategoryType type = (CategoryType)entity.Type;
            switch (type)
            {
                case CategoryType.Template:
                    {
                        //检验分类节点下的模板节点是否全部删除
                        if (await _repository.CheckConflictAsync<TemplateEntity>(e => e.Owner == entity.Id))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasTemplateNode));
                        }
                        break;
                    }
                case CategoryType.WorkFlow:
                    {
                        //检验分类节点下的流程节点是否全部删除
                        if (await _repository.CheckConflictAsync<WorkFlowEntity>(e => e.Owner == entity.Id))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasWorkFlowNode));
                        }
                        break;
                    }
                case CategoryType.Strategy:
                    {
                        //检验分类节点下的策略节点是否全部删除
                        if (await _repository.CheckConflictAsync<StrategyEntity>(e => e.Owner == entity.Id))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasStrategyNode));
                        }
                        break;
                    }
                case CategoryType.Role:
                    {
                        //检验分类节点下的角色节点是否全部删除
                        if (await _repository.CheckConflictAsync<RoleEntity>(e => e.Owner == entity.Id))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasRoleNode));
                        }
                        break;
                    }
                default:
                    return BadRequest();
            }
            // Remove only stages the deletion; it is committed together with the log entry by the
            // SaveAsync call below.
            _repository.Remove<CategoryEntity>(entity);
            //写入日志
            LogEntity log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Category),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Category));
            }
            return Ok();
        }

        /// <summary>
        /// 获取角色分类树结构
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <param name="recursion">递归获取子节点</param>
        /// <param name="fetchnode">是否获取节点</param>
        /// <returns></returns>
        [HttpGet("{id}/roles")]
        public async Task<IActionResult> GetTreeOfCategoryAndRole(int id, [FromQuery]int recursion, [FromQuery]int fetchnode)
        {
            // With a positive id and recursion 1, a null root means no Role category has that id,
            // so the request ends with 404. With any other recursion value a missing id just
            // produces an empty child list.
            var (filter, root) = await GetCategoryFilter(CategoryType.Role, id, recursion);
            if (id > 0 && recursion == 1 && root == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }

            IList<CategoryEntity> categorys = await _repository.GetEntityListAsync(filter);
            if (root != null)
            {
                // When the requested category was found it is placed first, for every recursion
                // value. Its id then joins the owner list used for roles, and BuildCategoryTree
                // receives it along with its descendants.
                categorys.Insert(0, root);
            }
            IList<RoleEntity> roles = new List<RoleEntity>();
            if (fetchnode != 0)
            {
                // Roles owned by any loaded category are fetched in one query by testing Owner
                // against the collected ids, and the projection limits the columns that are read.
                var limits = categorys.Select(e => e.Id).ToList();
                System.Linq.Expressions.Expression<Func<RoleEntity, RoleEntity>> select = x => new RoleEntity { Id = x.Id, Owner = x.Owner, Name = x.Name, Seq = x.Seq, Type = x.Type };
                roles = await _repository.GetEntityListAsync<RoleEntity>(e => limits.Contains(e.Owner), select);
            }
            // The flat list is arranged into a tree before mapping, and role nodes are attached to
            // the mapped nodes afterwards, so they end up beside the category children.
            categorys = _repository.BuildCategoryTree(categorys);
            var nodes = _mapper.Map<IList<MixTreeNodeResource>>(categorys);
            if (fetchnode != 0)
            {
                BuildMixTree(nodes, _mapper.Map<IList<MixTreeNodeResource>>(roles));
            }
            return Ok(nodes);
        }

        /// <summary>
        /// 获取策略分类树结构
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <param name="recursion">递归获取子节点</param>
        /// <param name="fetchnode">是否获取节点</param>
        /// <returns></returns>
        [HttpGet("{id}/strategys")]
        public async Task<IActionResult> GetTreeOfStrategy(int id, [FromQuery]int recursion, [FromQuery]int fetchnode)
        {
            // Same flow as the role tree, with strategies as the attached items and Mobile added
            // to their projection.
            var (filter, root) = await GetCategoryFilter(CategoryType.Strategy, id, recursion);
            if (id > 0 && recursion == 1 && root == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }

            IList<CategoryEntity> categorys = await _repository.GetEntityListAsync(filter);
            if (root != null)
            {
                categorys.Insert(0, root);
            }
            IList<StrategyEntity> strategys = new List<StrategyEntity>();
            if (fetchnode != 0)
            {
                var limits = categorys.Select(e => e.Id).ToList();
                System.Linq.Expressions.Expression<Func<StrategyEntity, StrategyEntity>> select = x => new StrategyEntity { Id = x.Id, Owner = x.Owner, Type = x.Type, Name = x.Name, Seq = x.Seq, Mobile = x.Mobile };
                strategys = await _repository.GetEntityListAsync<StrategyEntity>(e => limits.Contains(e.Owner), select);
            }
            categorys = _repository.BuildCategoryTree(categorys);
            // The strategy tree uses a node type whose Children may be null, which is why it has
            // its own builder below.
            var nodes = _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(categorys);
            if (fetchnode != 0)
            {
                BuildMixTreeOfStrategy(nodes, _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(strategys));
            }
            return Ok(nodes);
        }

        /// <summary>
        /// 获取分类下模板列表
        /// </summary>
        /// <param name="id">分类标识</param>
        /// <param name="request"></param>
        /// <param name="repository"></param>
        /// <returns></returns>
        [HttpGet("{id}/templates/list")]
        public async Task<IActionResult> GetListOfTemplate(int id, [FromQuery] TemplatePagingRequest request, [FromServices] ITemplateRepository repository)
        {
            // Any category id, of any Type, is accepted as long as a row with that id exists.
            if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            // For these specific ids the request's Type is overwritten: 4 for -1003, -1002 and
            // -1000, and 6 for -1004. Any other id keeps the Type from the query string.
            switch (id)
            {
                case -1003:
                case -1002:
                case -1000:
                    request.Type = 4;
                    break;

                case -1004:
                    request.Type = 6;
                    break;
            }
            // The category id from the route always replaces any Cid the query string supplied.
            request.Cid = id;
            // Besides the paging request's own filters, templates whose Type is 5 are always
            // excluded.
            var result = await repository.GetTemplateList(request, e => e.Type != 5);
            var resource = _mapper.Map<IList<ShortItemResource>>(result);
            foreach (var item in resource)
            {
                item.SheetType = GetEnableSheetType(item);
            }

            // Paging metadata from the result goes into a response header, while the body holds
            // only the mapped items.
            Response.Headers.AddXPagination(result);
            return Ok(resource);
        }
        /// <summary>
        /// Maps an item's Owner to a sheet type: -1004 gives 4, -1002 gives 3, and every other
        /// owner gives -1.
        /// </summary>
        private static int GetEnableSheetType(ShortItemResource item)
        {
            if (item.Owner == -1004)
            {
                return 4;
            }
            else if (item.Owner == -1002)
            {
                return 3;
            }
            return -1;
        }
        /// <summary>
        /// 按需获取类型节点过滤器
        /// </summary>
        /// <param name="category"></param>
        /// <param name="id"></param>
        /// <param name="recursion"></param>
        /// <returns></returns>
        private async Task<(System.Linq.Expressions.Expression<System.Func<CategoryEntity, bool>> filter, CategoryEntity root)> GetCategoryFilter(CategoryType category, int id, int recursion)
        {
            var type = (int)category;
            CategoryEntity entity = null;
            System.Linq.Expressions.Expression<System.Func<CategoryEntity, bool>> filter = e => e.Type == type;

            // Cases: when id <= 0 and recursion is not 1, only the top-level categories of the
            // type are returned, with no root. When id <= 0 and recursion is 1, the whole type is
            // returned with no root. A positive id loads the root; recursion other than 1 then
            // selects only its direct children.
            if (id <= 0 && recursion != 1)
            {
                filter = e => e.Type == type && e.ParentId < 0;
            }
            else if (id > 0)
            {
                // The root is loaded only when the id matches this type. With recursion == 1, a
                // null result is returned as a null root for the caller to report.
                entity = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id && e.Type == type);
                if (recursion != 1)
                {
                    // Only immediate children match here, so deeper levels of the subtree are not
                    // loaded.
                    filter = e => e.Type == type && e.ParentId == id;
                }
                else if (entity != null)
                {
                    var path = entity.FullPath;
                    // Descendants are found by FullPath prefix: every category whose path starts
                    // with the root's path matches. The root itself is excluded by id because
                    // callers insert it separately. If the root was not found, the filter stays as
                    // the whole type and callers return 404 before using it.
                    filter = e => e.Type == type && e.Id != id && e.FullPath.StartsWith(path);
                }
            }
            return (filter, entity);
        }

        /// <summary>
        /// 构建文件夹树
        /// </summary>
        /// <param name="category"></param>
        /// <param name="nodes"></param>
        private void BuildMixTree(IEnumerable<MixTreeNodeResource> category, IList<MixTreeNodeResource> nodes)
        {
            // Breadth-first walk over the category nodes. Each node's existing children are queued
            // before its items are appended, so the items are never visited. Children must be
            // non-null on every category node for this walk.
            Queue<MixTreeNodeResource> treenodes = new Queue<MixTreeNodeResource>();
            foreach (var item in category)
            {
                treenodes.Enqueue(item);
            }
            while (treenodes.Any())
            {
                var current = treenodes.Dequeue();
                foreach (var item in current.Children)
                {
                    treenodes.Enqueue(item);
                }
                // For every category node the whole item list is scanned. Matching items are
                // appended after the subcategories in Seq order, and items whose Owner matches no
                // loaded category are left out of the result.
                foreach (var item in nodes.Where(t => t.Owner == current.Id).OrderBy(t => t.Seq))
                {
                    current.Children.Add(item);
                }
            }
        }

        /// <summary>
        /// Same walk as BuildMixTree, except that a node with null Children gets a fresh list
        /// before its items are attached. Such a node has nothing to queue.
        /// </summary>
        private void BuildMixTreeOfStrategy(IEnumerable<MixUserStrategyTreeNodeResource> category, IList<MixUserStrategyTreeNodeResource> nodes)
        {
            Queue<MixUserStrategyTreeNodeResource> treenodes = new Queue<MixUserStrategyTreeNodeResource>();
            foreach (var item in category)
            {
                treenodes.Enqueue(item);
            }
            while (treenodes.Any())
            {
                var current = treenodes.Dequeue();
                if (current.Children == null)
                {
                    current.Children = new List<MixUserStrategyTreeNodeResource>();
                }
                else
                {
                    foreach (var item in current.Children)
                    {
                        treenodes.Enqueue(item);
                    }
                }
                foreach (var item in nodes.Where(t => t.Owner == current.Id).OrderBy(t => t.Seq))
                {
                    current.Children.Add(item);
                }
            }
        }
    }
}
