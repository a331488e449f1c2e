/*
 * ASP.NET Core API controller that manages list-type data specifications. It can page through
 * them, fetch one, create, update, validate and delete them, and run a specification's stored
 * query for previews, paged output and classification trees. Writes follow a fixed order: map the
 * resource to an entity, force Type to TableList, check for a name conflict, run ParseEntityAsync
 * and then CheckListEntityAstCommandAsync, stage the change and a system log entry, and commit
 * with SaveAsync. A SaveAsync result of zero or less is reported as a server error. Read paths
 * load the entity and call DecompressEntityAsync only when AstQuery is set; the query runs only
 * when AstPackage().Query is a SqlStatement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Extensions;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 数据规约列表
    /// </summary>
    [Route("api/v1/listspecs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecListController : Controller
    {
        /// <summary>
        /// Single gateway for persistence, validation and query execution. The write actions stage
        /// work through it and finish with one SaveAsync call.
        /// </summary>
        private readonly IDataSpecRepository _repository;
        /// <summary>
        /// Supplies every user-facing error and log message, keyed by LoggingEvents and CoreString
        /// constants.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        private readonly IMapper _mapper;

        /// <summary>
        /// 构造函数
        /// </summary>
        public DataSpecListController(
            ILogger<DataSpecListController> logger,
            IDataSpecRepository dataSpecRepository,
            IStringLocalizer localizer, 
            IMapper mapper
        ) {
            _repository = dataSpecRepository;
            _localizer = localizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取所有数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] DataSpecPagingRequest request) {
            // A null request or failed model binding returns 400 before the repository is touched.
            if (request == null || !ModelState.IsValid) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            // Overwrites any client-supplied Type, so paging only ever returns TableList
            // specifications.
            request.Type = (int)DataSpecification.TableList;
            var entities = await _repository.GetListEntityPageListAsync(request);
            var resources = _mapper.Map<IList<ShortDataSpecListResource>>(entities);
            // Writes the paging metadata taken from the paged entity list into the response
            // headers, leaving the body as just the resources.
            Response.Headers.AddXPagination(entities);
            // A non-blank Fields string returns a shaped projection of the resources; a blank one
            // returns the full objects.
            return string.IsNullOrWhiteSpace(request.Fields) ? Ok(resources) : Ok(resources.ToDynamic(request.Fields));
        }

        /// <summary>
        /// 创建数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create(int id, [FromBody] DataSpecListResource resource) {
            if (resource == null || !ModelState.IsValid) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            // The cast requires the authenticated principal to be a UserPrincipal; any other
            // principal type throws InvalidCastException.
            var userProfile = ((UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<DataSpecListEntity>(resource);
            entity.Type = (int)DataSpecification.TableList;
            entity.CreateUser = userProfile.Id;
            entity.CreateDate = DateTime.Now;
            // Excludes the entity's own Id, so only another specification with the same name
            // conflicts. For example, creating "Orders" while id 5 is already named "Orders"
            // returns 409.
            Expression<Func<DataSpecListEntity, bool>> sql = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(sql)) {
                return Conflict(_localizer.GetString(LoggingEvents.NameConflict, CoreString.DataSpec));
            }
            // Both checks return an error message, or a blank string when they pass. The first
            // non-blank message becomes the 409 body, and the AST check runs only after parsing
            // succeeds.
            var checkResult = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            checkResult = await _repository.CheckListEntityAstCommandAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            // The entity, the CompressEntityAsync call and the log entry below are all committed
            // together by the SaveAsync call.
            await _repository.AddEntityAsync(entity);
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity {
                Operation = _localizer.GetString(CoreString.OpObjectCreate, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_localizer.GetString(LoggingEvents.AddServerError, CoreString.DataSpec));
            }
            resource = _mapper.Map<DataSpecListResource>(entity);
            // Points the Location header at the GetListAsync route using entity.Id as read after
            // SaveAsync.
            return CreatedAtRoute(nameof(GetListAsync), new {entity.Id}, resource);
        }

        /// <summary>
        /// 删除数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteEntityList([FromBody] int[] list) {
            // A null body returns 400, while an empty array returns 204 without any repository
            // call.
            if (list == null || !ModelState.IsValid) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            if (!list.Any()) {
                return NoContent();
            }
            // Returns the first referencing usage or null. When it is not null, nothing is deleted
            // and the 409 message names the specification, object, table and field that use it.
            var refer = await _repository.CheckDataSpecReferenceAsync(list, DataSpecification.TableList);
            if (refer != null) { 
                return Conflict(_localizer.GetString(LoggingEvents.DataSpecReferenced, refer.SpecName, refer.Name, refer.TableName, refer.FiledName));
            }
            await _repository.DeleteSpecList(list);
            var user = ((UserPrincipal)HttpContext.User).Profile;
            // A batch has no single ObjectId, so the ids are joined into ObjectName, for example
            // [3,7,9] becomes "3,7,9".
            var log = new LogEntity {
                Operation = _localizer.GetString(CoreString.OpObjectDelete, CoreString.DataSpec),
                ObjectName = String.Join(',', list),
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_localizer.GetString(LoggingEvents.DeleteServerError, CoreString.DataSpec));
            }
            return Ok();
        }

        /// <summary>
        /// 删除数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id) {
            // The entity is loaded first, so an unknown id gives 404 before the reference check
            // runs.
            var entity = await _repository.GetListEntityAsync(id, true);
            if (entity == null) {
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.DataSpec));
            }
            // Uses the same reference check as the batch delete, applied to a one-element list.
            var refer = await _repository.CheckDataSpecReferenceAsync(new List<int> { id }, DataSpecification.TableList);
            if (refer != null) {
                return Conflict(_localizer.GetString(LoggingEvents.DataSpecReferenced, refer.SpecName, refer.Name, refer.TableName, refer.FiledName));
            }
            await _repository.DeleteEntityAsync(entity);
            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity {
                Operation = _localizer.GetString(CoreString.OpObjectDelete, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_localizer.GetString(LoggingEvents.DeleteServerError, CoreString.DataSpec));
            }
            return Ok();
        }

        /// <summary>
        /// 获取单个数据规约
        /// </summary>
        [HttpGet("{id}", Name = nameof(GetListAsync))]
        public async Task<IActionResult> GetListAsync(int id, [FromServices] IExpressionTreeReverseTranslator translator) {
            // Readable without the DesignerFilter that guards the write actions.
            var entity = await _repository.GetListEntityAsync(id, false);
            if (entity == null) {
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.DataSpec));
            }
            // Entities with a stored AST are decompressed and then passed through the
            // request-scoped translator before mapping. Entities without one only go through
            // FormatEntityOutput.
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync(entity, 30);
                await _repository.ReverseUpdateEntityAsync(entity, translator);
            }
            else {
                _repository.FormatEntityOutput(entity);
            }
            var resource = _mapper.Map<DataSpecListResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// 更新数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] DataSpecListResource resource) {
            if (resource == null || !ModelState.IsValid) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            // The route id overrides any Id in the body, so the conflict check excludes the entity
            // being updated. Keeping its own name passes, but taking a name held by id 6 returns
            // 409.
            var entity = _mapper.Map<DataSpecListEntity>(resource);
            entity.Id = id;
            entity.Type = (int)DataSpecification.TableList;
            Expression<Func<DataSpecListEntity, bool>> sql = e => e.Id != entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(sql)) {
                return Conflict(_localizer.GetString(LoggingEvents.NameConflict, CoreString.DataSpec));
            }
            var checkResult = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            checkResult = await _repository.CheckListEntityAstCommandAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            // Goes through the same compress, log and SaveAsync sequence as Create, so a failed
            // commit returns a server error.
            await _repository.UpdateEntityAsync(entity);
            await _repository.CompressEntityAsync(entity);
            var log = new LogEntity {
                Operation = _localizer.GetString(CoreString.OpObjectUpdate, CoreString.DataSpec),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0) {
                return this.ServerError(_localizer.GetString(LoggingEvents.UpdateServerError, CoreString.DataSpec));
            }
            return Ok();
        }

        /// <summary>
        /// 验证数据规约
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/check")]
        public async Task<IActionResult> CheckDataSpecList(int id, [FromBody] DataSpecListResource resource) {
            // Only a negative route id is rejected. The body runs through the same parse and AST
            // checks as Create and Update but is never stored, giving 200 when both pass and 409
            // with the message otherwise.
            if (id < 0) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            var entity = _mapper.Map<DataSpecListEntity>(resource);
            var checkResult = await _repository.ParseEntityAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            checkResult = await _repository.CheckListEntityAstCommandAsync(entity);
            if (!string.IsNullOrWhiteSpace(checkResult)) {
                return Conflict(checkResult);
            }
            return Ok();
        }

        /// <summary>
        /// 获取列表的View的数据
        /// </summary>
        [HttpGet("{id}/view")]
        public async Task<IActionResult> GetListView(int id, [FromQuery] string[] classFilters, [FromQuery] int num = 10) {
            if (id < 0) {
                return BadRequest(_localizer.GetString(LoggingEvents.ParameterError));
            }
            // Clamps the row count into 1..100, so 0 becomes 1, 500 becomes 100 and the default
            // stays 10.
            num = Math.Max(1, Math.Min(num, 100));
            var entity = await _repository.GetListEntityAsync(id, false);
            if (entity == null) {
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.DataSpec));
            }
            // Decompression runs only when AstQuery is set; AstPackage() below is read either way.
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync(entity, 5);
            }
            // The custom DateFormatString takes precedence over the ISO setting, so dates
            // serialize as yyyy/MM/dd.
            var jsonSetting = new JsonSerializerSettings {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd"
            };
            // Only a SqlStatement query is executed, for the first page of num rows with FieldId
            // -1 and the given class filters. Only the rows (Item1) are kept; any other query
            // serializes as JSON null.
            object data = entity.AstPackage().Query is SqlStatement ? (await _repository.GetListEntityAstOutputAsync(entity, new DataSpecPagingRequest {
                Id = entity.Id,
                PageIndex = 1,
                PageSize = num,
                FieldId = -1,
                Filter = null,
                ClassFilters = classFilters,
                Param = null
            })).Item1 : null;
            // Content(string) is given no content type, so the JSON header set here is the one
            // sent.
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(data, jsonSetting));
        }

        /// <summary>
        /// 获取列表的Output的数据
        /// </summary>
        [HttpPost("{id}/output")]
        public async Task<IActionResult> GetListView(int id, [FromQuery] DataSpecPagingRequest request, [FromBody] JObject data) {
            var entity = await _repository.GetListEntityAsync(id, false);
            if (entity == null) {
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.DataSpec));
            }
            // Copies a "unique" array from the body onto the request; a missing body, missing key
            // or non-array value leaves Unique unchanged.
            if (data != null && data.TryGetValue("unique", out JToken unique) && unique.Type == JTokenType.Array) {
                request.Unique = unique as JArray;
            }
            // Negative FieldId values become 0, unlike the preview action, which passes -1.
            request.FieldId = Math.Max(0, request.FieldId);
            Tuple<object, int> result = default;
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync(entity, 5);
            }
            if (entity.AstPackage().Query is SqlStatement) {
                result = await _repository.GetListEntityAstOutputAsync(entity, request);
            }
            else {
                // A non-SQL query yields an empty object with a total of 0, so the pagination
                // header still gets built.
                result = new Tuple<object, int>(new object(), 0);
            }
            var jsonSetting = new JsonSerializerSettings {
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy/MM/dd"
            };
            // Ceiling division gives the page count. With 45 rows and PageSize 20, (45+19)/20 = 3;
            // with 40 rows it is 2; with 0 rows it is 0.
            var totalPages = (result.Item2 + request.PageSize - 1) / request.PageSize;
            var pagination = new {
                TotalCount=result.Item2,
                TotalPages=totalPages,
                CurrentPage=request.PageIndex,
                PageSize=request.PageSize
            };
            // Builds the X-Pagination header by hand from the query's total count instead of from
            // a paged list as Index does.
            Response.Headers.Add("X-Pagination", Newtonsoft.Json.JsonConvert.SerializeObject(pagination));
            Response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return Content(JsonConvert.SerializeObject(result.Item1, jsonSetting));
        }

        /// <summary>
        /// 获取列表的分类数据
        /// </summary>
        [HttpPost("{id}/classification")]
        public async Task<IActionResult> GetClassifyOfList(int id, [FromQuery] DataSpecPagingRequest request, [FromBody] JObject data) {
            // Level is 1-based; zero or a negative level returns an empty array without loading
            // anything.
            if (request.Level <= 0) {
                return Ok(Array.Empty<NodeClassificationResource>());
            }
            var entity = await _repository.GetListEntityAsync(id, false);
            if (entity == null) {
                return NotFound(_localizer.GetString(LoggingEvents.NotExist, CoreString.DataSpec));
            }
            // Picks the Level-th visible classify column that has an expression. Level 2 takes the
            // second such column, and a level past the last one yields null and an empty result.
            var current = entity.Columns
                .Where(e => !e.Hide && e.Classify && !string.IsNullOrEmpty(e.Expression))
                .Skip(request.Level - 1)
                .FirstOrDefault();
            if (current == null) {
                return Ok(Array.Empty<NodeClassificationResource>());
            }
            // Clears any client filter before running the classification query.
            request.Filter = string.Empty;
            if (data != null && data.TryGetValue("unique", out JToken unique) && unique.Type == JTokenType.Array) {
                request.Unique = unique as JArray;
            }
            if (entity.AstQuery != null) {
                await _repository.DecompressEntityAsync(entity, 5);
            }
            DataTable result = null;
            if (entity.AstPackage().Query is SqlStatement) {
                result = await _repository.GetListEntityAstClassificationAsync(entity, request);
            }
            else {
                result = new DataTable();
            }
            // A non-SQL query gives an empty DataTable, which ends here with an empty array just
            // like a query with no rows.
            if (result.Rows.Count == 0) {
                return Ok(Array.Empty<NodeClassificationResource>());
            }
            var sequence = 1;
            // Nodes are leaves once Level reaches the number of qualifying classify columns. With
            // three such columns, level 3 nodes are leaves and level 2 nodes are not.
            var leaf = request.Level >= entity.Columns.Count(e => !e.Hide && e.Classify && !string.IsNullOrEmpty(e.Expression));
            var format = new Func<string, string>(e => e);
            // Only the first result column's type decides formatting. DateTime values are parsed
            // back from their string form and rewritten as yyyy/MM/dd; other values pass through
            // unchanged.
            var typecol = result.Columns[0].DataType;
            if (typecol == typeof(DateTime)) {
                format = new Func<string, string>(e => DateTime.Parse(e).ToString("yyyy/MM/dd"));
            }
            var nodes = new List<NodeClassificationResource>();
            // Every node gets the same type code, derived from the first column's data type.
            int type = (int) result.Columns[0].DataType.ToBaseType();
            foreach (DataRow row in result.Rows) {
                // Only the first column of each row becomes a node name.
                var value = row[0].ToString();

                // Null and empty values are skipped without advancing sequence. Rows "A", null,
                // "B" therefore become nodes numbered 1 and 2.
                if (string.IsNullOrEmpty(value)) {
                    continue;
                }
                // Id reads sequence before Seq's post-increment, so both get the same number, for
                // example 1, and sequence then moves on to 2.
                var node = new NodeClassificationResource {
                    Id = sequence,
                    Seq = sequence++,
                    Name = format(value),
                    FieldId = current.Id,
                    Level = request.Level,
                    Leaf = leaf,
                    Type = type
                };
                nodes.Add(node);
            }
            return Ok(nodes);
        }

    }
}
