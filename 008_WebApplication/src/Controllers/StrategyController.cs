/*
 * Exposes the strategy REST API under api/v1/strategys: create, read, replace, patch and delete
 * strategies, release edit locks, read and change permission groups, validate chart and data-list
 * sources, and run them to return chart, link, data-list and form output. Write actions follow one
 * pattern: check existence or conflicts through IStrategyRepository, stage the change plus a
 * LogEntity, then commit with SaveAsync, where a result of zero or less becomes an error or empty
 * response. Edit rights are strategy credentials in ICredentialRepository: creation grants one to
 * the creator, full updates and permission changes validate one, deletion is refused while any
 * unexpired one exists, and the editlock endpoint deletes the caller's own. Stored sources that
 * carry an AstQuery are decompressed on read and every source is compressed on write. Query output
 * is serialized with Json.NET into plain content with dates written as yyyy/MM/dd HH:mm.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.ResourcesRequest;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Every action needs Bearer authentication and runs through the token and known-exception
    /// filters; actions that also carry DesignerFilterAttribute add that filter on top.
    /// </summary>
    [Route("api/v1/strategys")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class StrategyController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        /// <summary>
        /// Supplies every user-facing message; a LoggingEvents or CoreString key plus CoreString
        /// arguments selects the text.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Used for strategies, categories, templates, credential lookups and system logs alike;
        /// staged changes are committed by its SaveAsync.
        /// </summary>
        private readonly IStrategyRepository _repository;
        /// <summary>
        /// Grants, validates and deletes the per-user strategy credentials that act as edit locks.
        /// </summary>
        private readonly ICredentialRepository _credential;

        /// <summary>
        /// All dependencies come from ASP.NET Core dependency injection; the logger is typed to
        /// this controller's category.
        /// </summary>
        public StrategyController(
            ILogger<StrategyController> logger,
            IStrategyRepository repository,
            IStringLocalizer stringLocalizer,
            ICredentialRepository credential,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
            _credential = credential;
            _mapper = mapper;
        }

        /// <summary>
        /// 添加策略
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> CreateStrategy([FromBody] StrategyResource resource)
        {
            // The owner must be an existing category of the Strategy type; this is checked before
            // the name, so a missing category is reported even when the name also clashes.
            var entity = _mapper.Map<StrategyEntity>(resource);
            if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == entity.Owner && e.Type == (int)CategoryType.Strategy))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }

            // Names are unique across all strategies regardless of category; the Id filter only
            // excludes a row with the incoming entity's own Id.
            if (await _repository.CheckConflictAsync<StrategyEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Strategy));
            }

            // Assumes the authenticated principal is a UserPrincipal; otherwise the as cast yields
            // null and reading Profile throws.
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The Id is reset so the entity is added as new whatever the client sent, and the
            // creator and creation time (local clock) are set on the server.
            entity.Id = 0;
            entity.CreateUser = profile.Id;
            entity.CreateDate = DateTime.Now;
            await _repository.AddStrategyEntityAsync(entity);
            // Grants the creator a strategy credential, the one that UpdateStrategy and
            // UpdateStrategyPermission later validate.
            await _credential.Add(entity.CreateUser, entity.Id, CredentialType.Strategy);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Strategy),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // A save affecting zero or fewer rows is answered with a server error instead of the
            // created resource.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Strategy));
            }

            // Responds 201 with a tree-node view and a Location header built from the GetStrategy
            // route and the new Id.
            var ret = _mapper.Map<MixUserStrategyTreeNodeResource>(entity);
            return CreatedAtRoute("GetStrategy", new { id = entity.Id }, ret);
        }

        /// <summary>
        /// 获取策略
        /// </summary>
        /// <param name="id"></param>
        /// <param name="translator"></param>
        /// <returns></returns>
        [HttpGet("{id}", Name = "GetStrategy")]
        public async Task<IActionResult> GetStrategy(int id, [FromServices] IExpressionTreeReverseTranslator translator)
        {
            // Loads the strategy with its charts, data lists and links, which the loops below
            // prepare for output.
            var entity = await _repository.GetStrategyEntityAsync(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy));
            }

            foreach (var item in entity.Charts)
            {
                foreach (var source in item.DataSources)
                {
                    // Sources with a stored AstQuery are first decompressed (argument 30) and then
                    // passed to ReverseUpdateEntityAsync with the injected translator; sources
                    // without one only go through FormatEntityOutput.
                    if (source.AstQuery != null)
                    {
                        await _repository.DecompressEntityAsync(source, 30);
                        await _repository.ReverseUpdateEntityAsync(source, translator);
                    }
                    else
                    {
                        _repository.FormatEntityOutput(source);
                    }
                }
            }

            // Data lists get the same treatment as chart sources, one nesting level shallower.
            foreach (var dataSource in entity.DataLists)
            {
                if (dataSource.AstQuery != null)
                {
                    await _repository.DecompressEntityAsync(dataSource, 30);
                    await _repository.ReverseUpdateEntityAsync(dataSource, translator);
                }
                else
                {
                    _repository.FormatEntityOutput(dataSource);
                }
            }

            foreach (var item in entity.Links)
            {
                foreach (var target in item.Targets)
                {
                    // A default input parameter is filled in only when the target has none;
                    // non-empty InputParam values pass through unchanged.
                    if (string.IsNullOrEmpty(target.InputParam))
                    {
                        _repository.FormatTargetInputParam(target);
                    }
                }
            }

            var ret = _mapper.Map<StrategyResource>(entity);
            return Ok(ret);
        }

        /// <summary>
        /// 修改策略
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateStrategy(int id, [FromBody] StrategyResource resource)
        {
            // Checks run in this order: category, name uniqueness, existence plus the caller's
            // credential, parse, AST command check; the first failure returns and nothing is
            // staged.
            var entity = _mapper.Map<StrategyEntity>(resource);
            if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == entity.Owner && e.Type == (int)CategoryType.Strategy))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
            }

            if (await _repository.CheckConflictAsync<StrategyEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Strategy));
            }

            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The route id replaces any id from the body before the edit checks and the update.
            entity.Id = id;

            // A non-null result is already a NotFound or Conflict response and is returned as is.
            var edit = await ValidateStrategyEditState(id);
            if (edit != null)
            {
                return edit;
            }

            // Both the parse step and the AST check report failure as a non-empty message, which
            // becomes the 409 body; a null or empty message means the step passed.
            var msg = await _repository.ParseEntityAsync(entity, profile);
            if (!string.IsNullOrEmpty(msg))
            {
                return Conflict(msg);
            }

            // Only Item1 of the returned tuple is read here.
            var check = await _repository.CheckStrategyEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrEmpty(check.Item1))
            {
                return Conflict(check.Item1);
            }

            await _repository.UpdateStrategyEntityAsync(entity);
            // After the update is staged, every chart source, link target and data list is
            // compressed, all before SaveAsync runs.
            foreach (var item in entity.Charts)
            {
                foreach (var source in item.DataSources)
                {
                    await _repository.CompressEntityAsync(source);
                }
            }

            foreach (var link in entity.Links)
            {
                foreach (var target in link.Targets)
                {
                    await _repository.CompressEntityAsync(target);
                }
            }

            foreach (var dataSource in entity.DataLists)
            {
                await _repository.CompressEntityAsync(dataSource);
            }

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Strategy),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // A save affecting zero or fewer rows is reported as an update server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Strategy));
            }

            var ret = _mapper.Map<StrategyResource>(entity);
            // Replies 201 Created with a Location at GetStrategy and the mapped full resource.
            return CreatedAtRoute("GetStrategy", new { id = entity.Id }, ret);
        }

        /// <summary>
        /// 删除策略
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteStrategy(int id)
        {
            // Deletion is blocked while anyone holds an unexpired strategy credential on this id;
            // expiry is compared with the current UTC time.
            var time = DateTime.UtcNow;
            Expression<Func<CredentialEntity, bool>> credential = e => e.Type == (int)CredentialType.Strategy && e.Target == id && e.ExpiredDate > time;
            if (await _repository.CheckConflictAsync(credential))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteWithCredentialConflict, CoreString.Strategy));
            }

            var entity = await _repository.GetStrategyEntityAsync(e => e.Id == id);
            if (entity == null) { return NotFound(); }
            // A Strategy-type template with State set that points at this strategy also blocks
            // deletion; the message names both the strategy and that template.
            var referenced = await _repository.GetEntityAsync<TemplateEntity>(e => e.Type == (int)TemplateType.Strategy && e.StrategyId == id && e.State, null, false);
            if (referenced != null)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.TemplateStrategyReferenced, entity.Name, referenced.Name));
            }

            await _repository.DeleteEntityAsync(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Strategy),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            // Delete and log entry are committed together; zero or fewer affected rows gives a
            // server error.
            var result = await _repository.SaveAsync();
            if (result <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Strategy));
            }

            return Ok();
        }

        /// <summary>
        /// 局部更新策略
        /// </summary>
        /// <param name="id"></param>
        /// <param name="patchdoc"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}", Name = "PatchUpdateStrategy")]
        public async Task<IActionResult> PatchUpdateStrategy(int id, [FromBody] JsonPatchDocument<StrategyUpdateResource> patchdoc)
        {
            // A null patch document or one with no operations is rejected before any lookup.
            if (patchdoc == null || !patchdoc.Operations.Any()) { return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError)); }
            var entity = await _repository.GetEntityAsync<StrategyEntity>(e => e.Id == id, null, false);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy));
            }

            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The patch is applied to a mapped StrategyUpdateResource copy, so the loaded entity
            // is untouched until a branch below maps the copy back onto it.
            var patchEntity = _mapper.Map<StrategyUpdateResource>(entity);
            patchdoc.ApplyTo(patchEntity);
            // Branches are checked in order and only one runs: a name change wins even if ParentId
            // or Seq changed too; those values are mapped onto the entity as well, but only
            // UpdateStrategyName is called.
            if (patchEntity.Name != entity.Name)
            {
                if (string.IsNullOrEmpty(patchEntity.Name))
                {
                    // A null or empty new name is refused with 409 rather than 400.
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict, CoreString.Strategy));
                }

                _mapper.Map(patchEntity, entity);
                // Uniqueness is checked after mapping back so the predicate sees the new name;
                // renaming strategy 7 to a name held by strategy 9 returns Conflict.
                if (await _repository.CheckConflictAsync<StrategyEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Strategy));
                }

                await _repository.UpdateStrategyName(entity);
            }
            else if (patchEntity.ParentId == entity.Owner && patchEntity.Seq != entity.Seq)
            {
                // Same parent with a different Seq is a reorder within the category: Owner 5, Seq
                // 2 and a patch setting seq to 3 lands here.
                _mapper.Map(patchEntity, entity);
                await _repository.UpdateStrategyHierarchy(entity);
            }
            else if (patchEntity.ParentId != entity.Owner)
            {
                // A move to another parent needs that parent to exist as a Strategy category;
                // patching parentId from 5 to 8 looks up category 8.
                if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == patchEntity.ParentId && e.Type == (int)CategoryType.Strategy))
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Category));
                }

                _mapper.Map(patchEntity, entity);
                await _repository.UpdateStrategyHierarchy(entity);
            }
            else
            {
                // When neither name, parent nor sequence changed, the current node is returned
                // without logging or saving.
                return Ok(_mapper.Map<MixTreeNodeResource>(entity));
            }

            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Strategy),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Strategy));
            }

            // The information log is written only after a successful save.
            _logger.LogInformation("strategy object {id} {name} update by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);
            var ret = _mapper.Map<MixTreeNodeResource>(entity);
            return Ok(ret);
        }

        /// <summary>
        /// 释放策略编辑
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}/editlock", Name = "UpdateStrategyEditLock")]
        public async Task<IActionResult> UpdateStrategyEditLock(int id, [FromBody] IList<int> list)
        {
            // Either a positive route id or a non-empty body list is required; when the id is
            // positive the list is ignored.
            if (id <= 0 && (list == null || !list.Any()))
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var sources = new List<int> { id };
            if (id <= 0)
            {
                sources.Clear();
                // With an id of 0 or less, the list's positive ids are kept once each: [3, 3, -1,
                // 8] becomes [3, 8]. A list with no positive entries leaves sources empty, so no
                // credential matches.
                sources.AddRange(list.Where(e => e > 0).Distinct());
            }
            else
            {
                // For a single id, a strategy that does not exist still answers 200 and nothing is
                // deleted.
                Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
                var validate = await _repository.CheckConflictAsync(entity);
                if (!validate) { return Ok(); }
            }

            var time = DateTime.UtcNow;
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // Only the caller's own unexpired strategy credentials on the chosen targets match, so
            // a user releases only their own locks.
            Expression<Func<CredentialEntity, bool>> predicate = e => e.UserId == profile.Id && e.Type == (int)CredentialType.Strategy && e.ExpiredDate > time && sources.Contains(e.Target);
            try
            {
                var ret = await _credential.DeleteCredential(predicate);
                // The IsEnabled guard skips building the interpolated message when Debug logging
                // is off; the message compares requested targets with deleted rows.
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"User {profile.Id} release strategy credential expected num {sources.Count}, result num {ret}");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the delete is logged and answered here as an unlock error
                // instead of reaching the exception filter.
                _logger.LogError(ex, "Fail to release user strategy credentials");
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UnLockError));
            }

            return Ok();
        }

        /// <summary>
        /// 获取策略授权信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}/permissions", Name = "GetStrategyPermission")]
        public async Task<IActionResult> GetStrategyPermission(int id)
        {
            Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
            // A missing strategy answers 409 here rather than 404.
            var validate = await _repository.CheckConflictAsync(entity);
            if (!validate)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy));
            }

            // The repository's permission groups are mapped one to one onto
            // StrategyPermissionGroupResource items.
            var domain = await _repository.GetStrategyPermission(id);
            var ret = _mapper.Map<IList<StrategyPermissionGroupResource>>(domain);
            return Ok(ret);
        }

        /// <summary>
        /// 修改策略授权信息
        /// </summary>
        /// <param name="id"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/permissions", Name = "UpdateStrategyPermission")]
        public async Task<IActionResult> UpdateStrategyPermission(int id, [FromBody] StrategyPermissionUpdateRequest request)
        {
            // ModelState carries the outcome of the request model's validation.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var profile = (HttpContext.User as UserPrincipal).Profile;
            // As used here, Validate returns null when the caller's strategy credential on this id
            // checks out and an error message otherwise, which is sent as the 409 body.
            var validate = await _credential.Validate(profile.Id, id, CredentialType.Strategy, TimeSpan.Zero);
            if (validate != null)
            {
                return Conflict(validate);
            }

            var permission = _mapper.Map<IList<StrategyPermissionGroup>>(request.Permission);
            await _repository.UpdateStrategyPermission(id, permission);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Strategy),
                ObjectId = id
            };
            await _repository.AddSystemLog(log);
            var result = await _repository.SaveAsync();
            // A save that affects no rows answers 204, where the other write actions answer with a
            // server error.
            if (result <= 0)
            {
                return NoContent();
            }

            return Ok();
        }

        /// <summary>
        /// 测试策略数据源
        /// </summary>
        /// <param name="id"></param>
        /// <param name="chartId"></param>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        [HttpPost("{id}/chartId/{chartId}/source/{sourceId}/check")]
        public async Task<IActionResult> CheckStrategyChart(int id, int chartId, int sourceId, [FromBody] StrategyChartSourceResource resource)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The posted source is mapped to a detached entity and only validated; nothing is
            // staged or saved here.
            var entity = _mapper.Map<StrategyChartSourceEntity>(resource);

            // 构造虚拟ID供可能存在的引用计算计算
            entity.Id = int.MaxValue;
            // Owner is set to 0 and each source table is owned by the int.MaxValue placeholder Id.
            entity.Owner = 0;
            foreach (var table in entity.Sources)
            {
                table.Owner = entity.Id;
            }

            // Relations are numbered by position: three relations get Ids 0, 1 and 2, all owned by
            // the placeholder.
            for (var i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                relation.Id = i;
                relation.Owner = entity.Id;
            }

            // Parse first, then the AST check; a non-empty message from either returns 409, and
            // passing both returns 204.
            var msg = await _repository.ParseStrategyChartSourceEntityAsync(entity, profile);
            if (!string.IsNullOrEmpty(msg))
            {
                return Conflict(msg);
            }

            var check = await _repository.CheckStrategyChartSourceEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrEmpty(check.Item1))
            {
                return Conflict(check.Item1);
            }

            return NoContent();
        }

        /// <summary>
        /// 获取策略图形
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}/output")]
        public async Task<IActionResult> GetStrategyChartOutput(int id)
        {
            // The same predicate serves the existence check and the load; if the load still
            // returns null the answer is a bare 404.
            Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
            var validate = await _repository.CheckConflictAsync(entity);
            if (!validate) { return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy)); }
            var profile = (HttpContext.User as UserPrincipal).Profile;
            var strategy = await _repository.GetStrategyEntityAsync(entity);
            if (strategy == null) { return NotFound(); }
            var ret = new Dictionary<int, object>();
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };

            foreach (var charts in strategy.Charts)
            {
                foreach (var source in charts.DataSources)
                {
                    // Every data source of the chart is decompressed (argument 1) before that
                    // chart's output is requested, with no AstQuery test.
                    await _repository.DecompressEntityAsync(source, 1);
                }

                var output = await _repository.GetStrategyChartOutputAsync(charts, profile);
                // Each result table becomes a list of row value arrays, wrapped as a source entry;
                // chart 12 yielding tables of 3 and 0 rows gives key 12 with [{source: [r1, r2,
                // r3]}, {source: []}].
                var tableins = output.Tables.Cast<DataTable>().Select(table => table.Rows.Cast<DataRow>().Select(dr => dr.ItemArray).ToList()).ToList();
                var singles = tableins.Cast<object>().Select(item => new Dictionary<string, object> { { "source", item } }).ToList();
                ret.Add(charts.Id, singles);
            }

            // Setting the response content type first makes the plain Content result go out as
            // UTF-8 JSON instead of its text/plain default.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(ret, settings));
        }

        /// <summary>
        /// 获取策略连接线
        /// </summary>
        /// <param name="id"></param>
        /// <param name="linkId"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("{id}/link/{linkId}/output")]
        public async Task<IActionResult> GetStrategyLinkOutput(int id, int linkId, [FromBody] JObject param)
        {
            Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
            var validate = await _repository.CheckConflictAsync(entity);
            if (!validate) { return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy)); }
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The link must belong to this strategy and have State set; otherwise the call answers
            // 200 with an empty body.
            var link = await _repository.GetStrategyLinkEntityAsync(e => e.Id == linkId && e.Owner == id && e.State);
            if (link == null) { return Ok(); }
            var request = new StrategyPagingRequest { TargetPaging = new Dictionary<int, PagingRequestBase>() };
            if (param != null)
            {
                // Only an array under data is used as parameters; any other token type is ignored.
                if (param.TryGetValue("data", out var data) && data.Type == JTokenType.Array)
                {
                    request.Param = data as JArray;
                }

                // Each child of page supplies pageIndex, pageSize and targetId; TryAdd keeps the
                // first entry per targetId, so two entries for target 4 leave only the first.
                if (param.TryGetValue("page", out var pager))
                {
                    foreach (var item in pager.Children().ToList())
                    {
                        var page = new PagingRequestBase
                        {
                            PageIndex = item.SelectToken("pageIndex").Value<int>(),
                            PageSize = item.SelectToken("pageSize").Value<int>()
                        };

                        var id1 = item.SelectToken("targetId").Value<int>();
                        request.TargetPaging.TryAdd(id1, page);
                    }
                }
            }

            var output = await _repository.GetStrategyLinkOutPutAsync(link, request, profile);
            var collect = new Dictionary<string, object>();
            // Each output pair is a table and its count, keyed in the response by table name as
            // {source: rows, count: n}.
            foreach (var (item1, item2) in output)
            {
                var tableins = item1.Rows.Cast<DataRow>().Select(dr => dr.ItemArray).ToList();
                collect.Add(item1.TableName, new Dictionary<string, object>() { { "source", tableins }, { "count", item2 } });
            }

            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };

            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(collect, settings));
        }

        /// <summary>
        /// 测试策略数据源
        /// </summary>
        /// <param name="id"></param>
        /// <param name="datalistId"></param>
        /// <returns></returns>
        [HttpPost("{id}/datalist/{datalistId}/check")]
        public async Task<IActionResult> CheckStrategyDataList(int id, int datalistId, [FromBody] StrategyChartSourceResource resource)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // Same placeholder setup as CheckStrategyChart, but validated through the data-list
            // parse and AST check methods.
            var entity = _mapper.Map<StrategyChartSourceEntity>(resource);

            // 构造虚拟ID供可能存在的引用计算计算
            entity.Id = int.MaxValue;
            entity.Owner = 0;
            foreach (var table in entity.Sources)
            {
                table.Owner = entity.Id;
            }

            for (var i = 0; i < entity.Relations.Count; i++)
            {
                var relation = entity.Relations[i];
                relation.Id = i;
                relation.Owner = entity.Id;
            }

            var msg = await _repository.ParseStrategyDataListEntityAsync(entity, profile);
            if (!string.IsNullOrEmpty(msg))
            {
                return Conflict(msg);
            }

            var check = await _repository.CheckStrategyDataListEntityAstCommandAsync(entity, profile);
            if (!string.IsNullOrEmpty(check.Item1))
            {
                return Conflict(check.Item1);
            }

            return NoContent();
        }

        /// <summary>
        /// 获取策略数据列表
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dataListId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpGet("{id}/datalist/{datalistid}/output")]
        public async Task<IActionResult> GetStrategyDataListOutput(int id, int dataListId, [FromQuery] StrategyPagingRequest request)
        {
            Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
            var validate = await _repository.CheckConflictAsync(entity);
            if (!validate) { return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy)); }
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The data list must belong to this strategy through its Owner; the repository then
            // returns the page's JSON and the total row count.
            var moduel = await _repository.GetStrategyDataListEntityAsync(e => e.Owner == id && e.Id == dataListId);
            if (moduel == null) { return NotFound(); }
            await _repository.DecompressEntityAsync(moduel, 5);
            var (json, total) = await _repository.GetStrategyDataListSingleOutputAsync(moduel, profile, request);
            var setting = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };

            var count = total;
            // Total pages is a ceiling division: 45 rows at PageSize 20 gives (45 + 19) / 20 = 3.
            var page = (count + request.PageSize - 1) / request.PageSize;
            var pageinfo = new { totalNumber = count, totalPage = page, pageIndex = request.PageIndex, pageSize = request.PageSize };
            // Paging metadata goes in the X-Pagination header as JSON, leaving the body for the
            // data alone.
            Response.Headers.Add("X-Pagination", JsonConvert.SerializeObject(pageinfo));
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(json, setting));
        }

        /// <summary>
        /// 获取策略数据列表字段数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dataListId"></param>
        /// <param name="columnId"></param>
        /// <returns></returns>
        [HttpGet("{id}/datalist/{datalistId}/column/{columnId}/output")]
        public async Task<IActionResult> GetStrategyDataListSingleColumnOutput(int id, int dataListId, int columnId)
        {
            Expression<Func<StrategyEntity, bool>> entity = e => e.Id == id;
            var validate = await _repository.CheckConflictAsync(entity);
            if (!validate) { return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy)); }
            var profile = (HttpContext.User as UserPrincipal).Profile;
            var moduel = await _repository.GetStrategyDataListEntityAsync(e => e.Owner == id && e.Id == dataListId);
            if (moduel == null) { return NotFound(); }
            // Columns are narrowed to the requested one before decompression and output, so the
            // repository receives only that column; an unknown columnId leaves the list empty.
            moduel.Columns = moduel.Columns.Where(e => e.Id == columnId).ToList();
            await _repository.DecompressEntityAsync(moduel, 1);
            var output = await _repository.GetStrategyDataListSingleColumnOutputAsync(moduel, profile);
            var setting = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd HH:mm"
            };

            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(output, setting));
        }

        /// <summary>
        /// 策略数据列表联动新增表单目标
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dataListId"></param>
        /// <param name="data"></param>
        /// <param name="templateRepository"></param>
        /// <returns></returns>
        [HttpPost("{id}/datalist/{datalistid}/forms")]
        public async Task<IActionResult> GetStrategyDataListForm(int id, int dataListId, [FromBody] JObject data, [FromServices] ITemplateRepository templateRepository)
        {
            // No strategy check is made here; the data list lookup by Owner and Id is the only
            // existence check.
            if (data == null) { return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError)); }
            var moduel = await _repository.GetStrategyDataListEntityAsync(e => e.Owner == id && e.Id == dataListId);
            if (moduel == null) { return NotFound(); }
            // The two projections limit loaded sheets and fields to the listed properties.
            Expression<Func<DataSheetEntity, DataSheetEntity>> orderExpr = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldsExpr = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Name = e.Name,
                Column = e.Column,
                OrderBy = e.OrderBy,
                BaseType = e.BaseType,
                FieldLength = e.FieldLength,
                Scale = e.Scale,
                NormalizedId = e.NormalizedId
            };

            // Only master sheets of the template named by the data list's Action.TemplateId are
            // loaded; finding none is a 400.
            Expression<Func<DataSheetEntity, bool>> sheetExpr = e => e.Type == (int)DataSheetType.Master && e.Owner == moduel.Action.TemplateId;
            var sheets = await templateRepository.GetTemplateSheetAndFields(sheetExpr, orderExpr, fieldsExpr, true);
            if (!sheets.Any())
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The posted JSON and the loaded sheets are passed together to build the form output.
            var param = new LinkFormRequest { Param = data, DataSheets = sheets };
            var json = await _repository.GetStrategyDataListFormAsync(moduel, param);
            return Ok(json);
        }

        /// <summary>
        /// 验证策略访问权限
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [NonAction]
        private async Task<IActionResult> ValidateStrategyEditState(int id)
        {
            // Returns null when the strategy exists and the caller's credential validates;
            // otherwise the response to send back, 404 for a missing strategy or 409 with the
            // credential message.
            var validate = await _repository.CheckConflictAsync<StrategyEntity>(e => e.Id == id);
            if (!validate) { return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Strategy)); }
            var profile = (HttpContext.User as UserPrincipal).Profile;
            var error = await _credential.Validate(profile.Id, id, CredentialType.Strategy, TimeSpan.Zero);
            if (error != null)
            {
                return Conflict(error);
            }

            return null;
        }
    }
}
