/*
 * ASP.NET Core API for strategy categories, which are CategoryEntity rows with Type 3. It lists
 * them as a tree with strategies hung under their owning categories, and it creates, reads,
 * patches and deletes single categories. Each write action checks its preconditions against the
 * repository, stages the change and a system log entry, then calls SaveAsync once. A save count of
 * zero or less is returned as a server error. All actions require a bearer token and run through
 * the token and known-exception filters, and write actions also pass the designer filter.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    [Route("api/v1/strategycategorys")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    
    public class StrategyCategoryController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Serves category and strategy reads, conflict checks, logging and saving; some write
        /// actions also receive an ICategoryRepository per request through FromServices.
        /// </summary>
        private readonly IStrategyRepository _repository;

        public StrategyCategoryController(ILogger<TemplateCategoryController> logger,
            IStrategyRepository repository,
            IStringLocalizer stringStringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringStringLocalizer;
            _mapper = mapper;
        }
        [Obsolete]
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // The categories come back as a flat list, and BuildCategoryTree turns it into nested
            // parent/child nodes.
            var categorys = await _repository.GetStrategyCategoryListAsync();
            categorys = _repository.BuildCategoryTree(categorys);
            // The projection loads only the columns the tree nodes need, not whole strategy rows.
            var strategys = await _repository.GetEntityListAsync<StrategyEntity>(predicate: null,
                s => new StrategyEntity() { Id = s.Id, Owner = s.Owner, Type = s.Type, Name = s.Name, Seq = s.Seq, Mobile = s.Mobile }
            );
            IList<MixUserStrategyTreeNodeResource> strategyResource = _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(strategys);

            IList<MixUserStrategyTreeNodeResource> categoryResource = _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(categorys);
            // Breadth-first walk over every category node, starting from the roots of the built
            // tree.
            var queue = new Queue<MixUserStrategyTreeNodeResource>();

            foreach (var t in categoryResource)
            {
                queue.Enqueue(t);
            }

            while (queue.Any())
            {
                var current = queue.Dequeue();

                // A leaf category gets an empty list so that strategies can be appended below.
                // Otherwise its existing children are queued before strategies are added, so
                // strategy nodes themselves are never walked.
                if (current.Children == null)
                {
                    current.Children = new List<MixUserStrategyTreeNodeResource>();
                }
                else
                {
                    foreach (var t in current.Children)
                    {
                        queue.Enqueue(t);
                    }
                }
                // Strategies whose Owner equals the category Id are appended after the child
                // categories, in Seq order. For example, category 5 with child category 7 and
                // owned strategies of Seq 2 and 1 ends with children [7, Seq 1, Seq 2].
                foreach (var t in strategyResource.Where(t => t.Owner == current.Id).OrderBy(t => t.Seq))
                {
                    current.Children.Add(t);
                }
            }
            return Ok(categoryResource);
        }
        [Obsolete]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> CreateCategory([FromBody] CategoryAddResource resource, [FromServices] ICategoryRepository repository, [FromServices] IUserContextAccessor accessor)
        {
            var entity = _mapper.Map<CategoryEntity>(resource);
            // Resets any client-supplied key so the store assigns the Id.
            entity.Id = 0;
            entity.State = true;
            entity.CreateUser = accessor.UserContext.Id;
            entity.CreateDate = DateTime.Now;
            // Type 3 marks the row as a strategy category, and every query in this controller
            // filters on it.
            entity.Type = 3;
            // A ParentId of zero or below means a root category, which is stored as -1.
            if (entity.ParentId <= 0)
            {
                entity.ParentId = -1;
            }
            else
            {
                // CheckConflictAsync serves here as an existence test. If no type-3 category has
                // the given parent Id, the request fails with a "not exist" message.
                if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == entity.ParentId && e.Type == entity.Type))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.ParentCategory));
                }
            }
            // Names must be unique among type-3 categories. With Id set to 0, the Id inequality
            // matches every existing row.
            if (await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id != entity.Id && e.Name == entity.Name && e.Type == entity.Type))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Category));
            }
            await repository.AddCategoryAsync(entity);

            var log = new LogEntity {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Category),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Category));
            }
            var resource1 = _mapper.Map<CategoryResource>(entity);
            // The Location header is built from the named route of GetStrategyCategory and the
            // newly assigned Id.
            return CreatedAtRoute("GetStrategyCategory",
                new { entity.Id }, resource1);
        }
        [Obsolete]
        [HttpGet("{id}", Name = "GetStrategyCategory")]
        public async Task<IActionResult> GetStrategyCategory(int id)
        {
            // Categories of any other type are reported as not found, even when the Id exists.
            var entity = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id && e.Type == 3);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            var resource = _mapper.Map<CategoryResource>(entity);
            return Ok(resource);
        }
        [Obsolete]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}")]
        public async Task<IActionResult> UpdatePartOfCategory(int id, [FromBody] JsonPatchDocument<CategoryUpdateResource> patchDoc,
                [FromServices] IValidator<CategoryUpdateResource> validator,
                [FromServices] ICategoryRepository repository)
        {
            if (patchDoc == null || id < 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The entity is tracked, so the property changes below are written by the later
            // SaveAsync.
            var entity = await repository.GetEntityAsync<CategoryEntity>(e => e.Id == id && e.Type == 3, tracking: true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }

            // The patch is applied to a mapped copy and validated before anything is copied back
            // to the entity. Only the first validation error is returned.
            var patch = _mapper.Map<CategoryUpdateResource>(entity);
            patchDoc.ApplyTo(patch);
            var valiHandle = validator.Validate(patch);
            if (!valiHandle.IsValid)
            {
                return Conflict(valiHandle.Errors.First().ToString());
            }
            // A request performs only one kind of change. A changed name wins, and any Seq or
            // ParentId change in the same patch is then ignored.
            if (patch.Name != entity.Name)
            {
                if (await repository.CheckConflictAsync<CategoryEntity>(e => e.Id != entity.Id && e.Name == patch.Name && e.Type == entity.Type))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Category));
                }
                entity.Name = patch.Name;
            }
            else if (patch.ParentId == entity.ParentId
                    && patch.Seq != entity.Seq)
            {
                entity.Seq = patch.Seq;
                await repository.UpdateCategoryPositionAsync(entity);
            }
            else if (patch.ParentId != entity.ParentId)
            {
                CategoryEntity parentCategory = null;
                if (patch.ParentId > 0)
                {
                    // Only the fields needed for the type check and the ancestry check are loaded.
                    Expression<Func<CategoryEntity, CategoryEntity>> selector = e => new CategoryEntity
                    {
                        Id = e.Id,
                        Type = e.Type,
                        FullPath = e.FullPath
                    };
                    parentCategory = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == patch.ParentId, selector);
                    // The new parent must exist and share the category's type, or the request
                    // returns 404.
                    if (parentCategory == null || parentCategory.Type != entity.Type)
                    {
                        return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.ParentCategory));
                    }
                }
                else
                {
                    // Moving to the root uses a placeholder parent with Id -1, ParentId -2 and an
                    // empty FullPath, which is then passed to UpdateCategoryPositionAsync.
                    parentCategory = new CategoryEntity { Id = -1, ParentId = -2, FullPath = string.Empty };
                }
                // The ids in a real parent's FullPath are the ancestors of that parent. If the
                // entity's own Id appears there, the target parent is one of its descendants, and
                // the move would form a cycle. For example, moving category 5 under a parent whose
                // path contains 5 is rejected.
                if (parentCategory.Id > 0 && parentCategory.FullPath.SplitAndParseNumber().Any(s => s == entity.Id))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotChangeCategoryToSubset, CoreString.Category));
                }
                // The new Seq is set before repositioning, so it applies under the new parent.
                entity.Seq = patch.Seq;
                await repository.UpdateCategoryPositionAsync(entity, parentCategory);
            }
            else
            {
                // A patch that changes none of Name, Seq or ParentId is rejected as a parameter
                // error.
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var log = new LogEntity {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Category),
                ObjectId = id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Category));
            }
            // The response uses the tree-node shape rather than CategoryResource.
            var resource = _mapper.Map<MixTreeNodeResource>(entity);
            return Ok(resource);
        }
        [Obsolete]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCategory(int id)
        {
            // Tracked, so DeleteEntityAsync acts on this loaded instance.
            var entity = await _repository.GetEntityAsync<CategoryEntity>(e => e.Id == id && e.Type == 3, tracking: true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }
            // A category can only be deleted when it has neither child categories nor strategies
            // of any type; both cases return the same message.
            if (await _repository.CheckConflictAsync<CategoryEntity>(predicate: e => e.ParentId == entity.Id && e.Type == 3))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasChildrenNode));
            }
            // Any strategy owned by this category Id blocks the delete, whatever the strategy's
            // type.
            if (await _repository.CheckConflictAsync<StrategyEntity>(predicate: e => e.Owner == entity.Id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CategoryHasChildrenNode));
            }
            // The delete and the log entry are only staged here; nothing is removed unless
            // SaveAsync reports at least one written row.
            await _repository.DeleteEntityAsync(entity);
            var log = new LogEntity {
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
    }
}
