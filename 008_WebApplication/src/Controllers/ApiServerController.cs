/*
 * Exposes a versioned JSON REST API for managing API server records and the API calls each server
 * owns, and for scheduling those calls' data collection with Quartz. Every write action follows
 * the same sequence: map the resource to an entity, check existence and name conflicts through the
 * repository, stage the change with an audit log entry, then commit both with a single SaveAsync.
 * Only after a successful commit are follow-up side effects run, such as dropping a call's table
 * or creating and removing scheduler jobs. Scheduled collection jobs are keyed by the call's id in
 * the "ApiCallJob" group, and one-off runs use the "manualApiCallJob" group. A separate schema
 * endpoint invokes a call and turns its JSON response into a tree of path nodes.
 */
using AutoMapper;
using Zennemex.Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;
using Renvevio.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WebApplication.Filters;
using WebApplication.Models;
using static Renvevio.Localization.MessageId;
using AttributesLoggingEvents = Renvevio.Logging.LoggingEvents;
 
namespace WebApplication.Controllers
{
    /// <summary>
    /// Bearer authentication, the token filter and the known-exception filter apply to every action
    /// below; the designer filter is added only on the ApiServer create, update and delete actions,
    /// not on the ApiCall write actions.
    /// </summary>
    [ApiController]
    [Route("api/v1/apiservers")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class ApiServerController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        private readonly IApiRepository _repository;
        private readonly IDataSheetRepository _sheetRepository;
        /// <summary>
        /// Taken once from ICurrentScheduler.SolutionInstance and shared by the three scheduling
        /// helpers, each of which starts it on first use.
        /// </summary>
        private readonly IScheduler _scheduler;
        public ApiServerController(ILogger<ApiServerController> logger, IMapper mapper, IStringLocalizer stringLocalizer,
            IApiRepository repository, ICurrentScheduler scheduler, IDataSheetRepository sheetRepository)
        {
            _logger = logger; _mapper = mapper; _stringLocalizer = stringLocalizer;
            _repository = repository; _sheetRepository = sheetRepository; _scheduler = scheduler.SolutionInstance;
        }

        /// <summary>
        /// 获取ApiServer列表（带分页）
        /// 前面是完整的url
        /// </summary>
        /// <param name="request">header中有X-Pagination：返回当前分页的具体信息</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] ApiPagingRequest request)
        {
            // The repository applies the paging and filter values in the request; the returned
            // list also carries the paging metadata that the next line writes out.
            var entities = await _repository.GetApiListAsync(request);
            // Writes the X-Pagination response header from the paged result before the body is
            // built, so the header matches the items returned.
            Response.Headers.AddXPagination(entities);

            // 对象数组转换为(json)数组
            var models = _mapper.Map<IList<ApiServerResource>>(entities);
            return Ok(models);
        }

        /// <summary>
        /// 获取单个ApiServer
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <returns></returns>
        [HttpGet]
        [Route("{id}", Name = "GetApi")]
        public async Task<IActionResult> GetApi(string id)
        {
            // Ids of zero or below are answered with 400 before any database lookup is made; a
            // non-numeric id makes long.Parse throw, and that exception is left to the exception
            // filters.
            if (long.Parse(id) <= 0)
            {
                return BadRequest(_stringLocalizer.GetString(AttributesLoggingEvents.ParameterError));
            }

            var entity = await _repository.GetApiEntityAsync(e => e.Id == long.Parse(id));
            // Treats a negative stored Id the same as a missing row and returns 404.
            if (entity is null || entity.Id < 0)
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }

            var model = _mapper.Map<ApiServerResource>(entity);
            return Ok(model);
        }

        /// <summary>
        /// 新建ApiServer对象
        /// </summary>
        /// <param name="resource">json格式ApiServer对象</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateApiServer")]
        public async Task<IActionResult> CreateApiServer([FromBody] ApiServerResource resource)
        {
            // The conflict check below compares against the Id mapped from the body, so an
            // incoming Id only excludes that one row from the name comparison.
            var entity = _mapper.Map<ApiServerEntity>(resource);
            // The name-uniqueness check runs only for a non-blank name; a null or whitespace name
            // skips it and creation goes ahead.
            if (!string.IsNullOrWhiteSpace(entity.Name))
            {
                if (await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
                {
                    return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.NameConflict, CoreString.ApiServer));
                }
            }
            // New servers are always stored as enabled, and the token start time is stamped with
            // local server time; this requires the mapped entity to carry a non-null ApiToken.
            entity.State = true;
            entity.ApiToken.StartTime = DateTime.Now;
            await _repository.AddApiServerAsync(entity);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            // The audit entry is staged in the same repository unit as the new server, so the
            // SaveAsync below commits both together or neither.
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.ApiServer),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // SaveAsync returns the number of rows written; zero or less is treated as a failed
            // commit and answered with a server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.AddServerError, CoreString.ApiServer));
            }
            // Runs after the commit, so entity.Id holds whatever value the store assigned on save;
            // the same Id goes into the Location URL built from the "GetApi" route.
            _logger.LogInformation("Api {id} {name} created by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 201
            return CreatedAtRoute("GetApi", new { id = entity.Id.ToString() }, entity);
        }

        /// <summary>
        /// 更新ApiServer
        /// 以整个对象来更新，缺少属性时，以缺省值更新
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="resource">修改后的ApiServer全部属性</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateApiServer")]
        public async Task<IActionResult> UpdateApiServer(string id, [FromBody] ApiServerResource resource)
        {
            // The whole resource replaces the stored server, so properties missing from the body
            // are written back as their default values.
            var entity = _mapper.Map<ApiServerEntity>(resource);
            // The route id overrides any Id in the body, so the body cannot redirect the update to
            // another row.
            entity.Id = long.Parse(id);
            // CheckConflictAsync is used here as an existence test: false means no server has this
            // id, which gives 404 before any name check.
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == entity.Id))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            // Name conflict ignores the server being updated, so keeping its own name is allowed;
            // for example, renaming server 5 to a name held by server 7 returns 409.
            if (await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.NameConflict, CoreString.ApiServer));
            }

            // Only stages the change; nothing is persisted until SaveAsync below.
            await _repository.UpdateApiServerAsync(entity);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.ApiServer),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.UpdateServerError, CoreString.ApiServer));
            }
            _logger.LogInformation("Api {id} {name} updated by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 204
            return NoContent();
        }

        /// <summary>
        /// 删除ApiServer
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteApiServer")]
        public async Task<IActionResult> DeleteApiServer(string id)
        {
            // The whole entity is loaded rather than just checked for existence, because its Name
            // is needed for the audit log and its Id for the dependency check.
            var entity = (await _repository.GetApiEntityAsync(e => e.Id == long.Parse(id)));
            if (entity is null)
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            // Deletion is refused with 409 while the server still owns any ApiCall whose Type is
            // not 1; calls of Type 1 do not block it.
            if (await _repository.CheckConflictAsync<ApiCallEntity>(e => e.Owner == entity.Id && e.Type != 1))
            {
                return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.DeleteConflict, CoreString.ApiServer));
            }

            // Staged together with the audit entry and committed by the single SaveAsync below.
            await _repository.DeleteApiServerAsync(entity);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.ApiServer),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.DeleteServerError, CoreString.ApiServer));
            }
            _logger.LogInformation("Api {id} {name} deleted by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 204
            return NoContent();
        }

        /// <summary>
        /// 获取对应ApiServer对象中的ApiCall所组成的数组（带分页）
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="request">header中有X-Pagination：返回当前分页的具体信息</param>
        /// <returns></returns>
        [HttpGet]
        [Route("{id}/apicalls", Name = "GetApiCallList")]
        public async Task<IActionResult> GetApiCallList(string id, [FromQuery] ApiPagingRequest request)
        {
            // The server must exist before its calls are listed; otherwise the response is 404
            // rather than an empty page.
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == long.Parse(id)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            // The route id is copied into the paging request's Owner, so the repository returns
            // only calls owned by this server, with the same X-Pagination header as Index.
            request.Owner = long.Parse(id);
            var entities = await _repository.GetApiCallListAsync(request);
            Response.Headers.AddXPagination(entities);

            // 对象数组转换为(json)数组
            var models = _mapper.Map<IList<ApiCallResource>>(entities);
            return Ok(models);
        }

        /// <summary>
        /// 获取指定的ApiServer对象中包含的ApiCall对象
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="callId">ApiCall的唯一标识，整数，大于0</param>
        /// <returns></returns>
        [HttpGet]
        [Route("{id}/apicalls/{callid}", Name = "GetApiCall")]
        public async Task<IActionResult> GetApiCall(string id, string callId)
        {
            // Server existence is checked first, so a missing server gives the ApiServer not-found
            // message even when the call exists.
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == long.Parse(id)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            // 检查是否存在api 调用
            if  (!await _repository.CheckConflictAsync<ApiCallEntity>(e => e.Id == long.Parse(callId)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiCall));
            }

            // Calls with Type 1 are excluded at this lookup, so such a call passes the existence
            // check above but still ends in 404 here.
            var entity = await _repository.GetApiCallEntityAsync(e => e.Id == long.Parse(callId) && e.Type != 1);
            if (entity is null || entity.Id < 0)
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiCall));
            }
            var model = _mapper.Map<ApiCallResource>(entity);
            return Ok(model);
        }

        /// <summary>
        /// 创建新的ApiCall对象
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="resource">json格式的ApiCall对象</param>
        /// <returns></returns>
        [HttpPost("{id}/apicalls")]
        public async Task<IActionResult> CreateApiCall(string id, [FromBody] ApiCallResource resource)
        {
            // New calls are unique by name across all calls, not only within this server, because
            // the conflict check below has no Owner condition.
            var entity = _mapper.Map<ApiCallEntity>(resource);
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == long.Parse(id)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            if (await _repository.CheckConflictAsync<ApiCallEntity>(e => e.Name == resource.Name))
            {
                return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.NameConflict, CoreString.ApiCall));
            }

            // Owner comes from the route and Type is forced to 0 whatever the body sent, so calls
            // created through this endpoint never have Type 1.
            entity.Owner = long.Parse(id);
            entity.Type = 0;
            await _repository.AddApiCallAsync(entity);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.ApiCall),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.AddServerError, CoreString.ApiCall));
            }
            // Logged after the commit, and the 201 Location is built from the "GetApiCall" route
            // using the stored Owner and Id.
            _logger.LogInformation("ApiCall {id} {name} created by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 201
            return CreatedAtRoute("GetApiCall", new { id = entity.Owner.ToString(), callid = entity.Id.ToString() }, entity);
        }

        /// <summary>
        /// 更新指定的ApiCall
        /// 使用当前对象的全部属性值进行更新，未赋值的属性为缺省值
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="callId">ApiCall的唯一标识，整数，大于0</param>
        /// <param name="resource">修改后的ApiCall全部属性</param>
        /// <returns></returns>
        [HttpPut("{id}/apicalls/{callid}")]
        public async Task<IActionResult> UpdateApiCall(string id, string callId, [FromBody] ApiCallResource resource)
        {
            // As with servers, the body replaces every property of the call, and missing
            // properties become defaults.
            var entity = _mapper.Map<ApiCallEntity>(resource);
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == long.Parse(id)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            // Name uniqueness is checked against every other call id, whatever its owner.
            if (await _repository.CheckConflictAsync<ApiCallEntity>(e => e.Id != long.Parse(callId) && e.Name == resource.Name))
            {
                return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.NameConflict, CoreString.ApiCall));
            }
            // The call's associated data sheet, if one exists, is looked up from the mapped entity
            // before Id and Owner are set from the route.
            var sheet = await _repository.GetApiCallFakeSheet(entity);
            // A sheet is kept under the call's name, so the new call name must also be free among
            // the other data sheets; otherwise the response is 409 with the sheet message.
            if (sheet != null && await _repository.CheckConflictAsync<DataSheetEntity>(
                e=>e.Id!=sheet.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(AttributesLoggingEvents.NameConflict, CoreString.Sheet));
            }

            // Route values override the body only after all conflict checks have passed.
            entity.Id = long.Parse(callId);
            entity.Owner = long.Parse(id);

            // 如转换类型从静态数据到调用时，需删除相应的临时表信息
            await _repository.UpdateApiCallAsync(entity, sheet);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.ApiCall),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // The job changes below run only after a successful commit, so a failed save leaves
            // the existing schedule untouched.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.AddServerError, CoreString.ApiCall));
            }

            // 起动作业或删除作业
            if (entity.AutoCollection && CronExpression.IsValidExpression(entity.CronExpression))
            {
                // Reached only when AutoCollection is on and Quartz accepts the cron text; for
                // example "0 0/5 * * * ?" schedules a run every five minutes.
                await UpInsertCollectAsync(entity);
            }
            else
            {
                // Turning AutoCollection off, or saving an invalid cron expression, removes any
                // existing scheduled job for this call instead of failing the request.
                await DeleteCollectAsync(entity);
            }
            _logger.LogInformation("ApiCall {id} {name} updated by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 204
            return NoContent();
        }

        /// <summary>
        /// 删除指定的ApiCall
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="callId">ApiCall的唯一标识，整数，大于0</param>
        /// <returns></returns>
        [HttpDelete("{id}/apicalls/{callid}")]
        public async Task<IActionResult> DeleteApiCall(string id, string callId)
        {
            // The call is loaded by callId alone, and the server id in the route is not consulted.
            var entity = await _repository.GetApiCallEntityAsync(e => e.Id == long.Parse(callId));
            if (entity is null)
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiCall));
            }
            // When the call has an associated sheet, deletion is blocked while other objects
            // reference that sheet; the repository's non-blank message is returned as the 409
            // body.
            var sheet = await _repository.GetApiCallFakeSheet(entity);
            if (sheet is not null)
            {
                // 如存在对着sheet表，则检查其依赖性关系
                var msg = await _sheetRepository.CheckSheetReference(sheet);
                // An empty or whitespace message means the sheet has no references and deletion
                // may go on.
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    return Conflict(msg);
                }
            }
            // The sheet's template removal and the call's deletion are both staged before the
            // single commit below.
            await _sheetRepository.DeleteFakeTemplate(sheet);
            await _repository.DeleteApiCallAsync(entity);
            // 审计日志
            var profile = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.ApiCall),
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // The failure branch returns before the table drop and job removal, so a failed commit
            // leaves the table and any schedule in place.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(AttributesLoggingEvents.DeleteServerError, CoreString.ApiCall));
            }
            // The sheet's table is dropped only after the records are committed.
            await _repository.DeleteApiCallTableAsync(sheet);
            _logger.LogInformation("ApiCall {id} {name} deleted by {uid} {username} in {solution}", entity.Id, entity.Name, profile.Id, profile.Name, profile.Solution);

            // 删除作业
            if (entity.AutoCollection)
            {
                // Only calls flagged for AutoCollection have a scheduled job, so the job cleanup
                // is limited to those calls.
                await DeleteCollectAsync(entity);
            }

            // 204
            return NoContent();
        }

        /// <summary>
        /// 获取ApiCall的url请求schema
        /// </summary>
        /// <param name="id">ApiServer对象的id</param>
        /// <param name="callId">ApiCall对象的id, 可以为空</param>
        /// <param name="entity">ApiCall对象， 如id！=callid, 以此为准</param>
        /// <param name="httpClientFactory"></param>
        /// <returns></returns>
        [HttpPost("{id}/apicalls/{callid}/schema")]
        public async Task<IActionResult> GetApiCallSchemaAsync(string id, string callId, [FromBody] ApiCallEntity entity, [FromServices]IHttpClientFactory httpClientFactory)
        {
            // 获取发送数据
            var apiServer = await _repository.GetApiEntityAsync(e => e.Id == long.Parse(id));
            // 调用url返回结果
            var response = await _repository.InvokeApiCallAsync(apiServer, entity);
            // 发送请求失败
            if (!response.IsSuccessStatusCode)
            {
                return Ok();
            }

            // 字符串转json对象
            var json = (JToken)JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
            // The root node's path is "$"; it becomes "$[]" when the response is an array, so
            // child paths read like "$[].name".
            Node node = new Node() { Path = "$" };
            JToken tempJson;
            // For an array response only the first element is examined, on the basis that later
            // elements share its shape; an empty array makes First null, and the response is then
            // an empty schema.
            if (json is JArray jArray)
            {
                tempJson = jArray.First;
                node.Path = "$[]";
            }
            else
            {
                tempJson = json;
            }
            // Only object roots are expanded; a scalar, an empty array or an array of scalars
            // leaves Children unset and the response carries no schema nodes.
            if (tempJson is JObject)
            {
                BuildApiCallSchema(tempJson, node);
            }
            // Returns just the root's children, so "$" itself never appears in the output.
            return Ok(node.Children);
        }

        /// <summary>
        /// 立即执行一次ApiCall数据采集
        /// </summary>
        /// <param name="id">ApiServer的唯一标识，整数，大于0</param>
        /// <param name="callId">ApiCall的唯一标识，整数，大于0</param>
        /// <returns></returns>
        [HttpPost("{id}/apicalls/{callid}/collection", Name = "AddApiCallCollection")]
        public async Task<IActionResult> AddApiCallCollection(string id, string callId)
        {
            if (!await _repository.CheckConflictAsync<ApiServerEntity>(e => e.Id == long.Parse(id)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiServer));
            }
            if (!await _repository.CheckConflictAsync<ApiCallEntity>(e => e.Id == long.Parse(callId)))
            {
                return NotFound(_stringLocalizer.GetString(AttributesLoggingEvents.NotExist, CoreString.ApiCall));
            }

            var entity = await _repository.GetApiCallEntityAsync(e => e.Id == long.Parse(callId));
            await StartManualCollectAsync(entity);

            // 204
            return NoContent();
        }

        /// <summary>
        /// Recursively adds one child node per property of json under node, each with its
        /// JSONPath-like path and its JTokenType as an integer. For
        /// {"a":1,"b":{"c":"x"},"d":[{"e":true}]} under "$", the paths produced are $.a, $.b,
        /// $.b.c, $.d[] and $.d[].e.
        /// </summary>
        private void BuildApiCallSchema(JToken json, Node node)
        {
            // Children is created lazily, so a node with no qualifying properties may keep a
            // non-null empty list.
            if (node.Children is null)
            {
                node.Children = new List<Node>();
            }
            foreach (var item in (JObject)json)
            {
                var tempNode = new Node() { Name = item.Key, ParentPath = node.Path };
                // Array properties are described by their first element only, and the path gains a
                // "[]" suffix to mark the array level.
                if (item.Value is JArray arry)
                {
                    // An empty array has no First and is dropped from the schema entirely, because
                    // its element type cannot be known.
                    var temp = arry.First;
                    if (temp is not null)
                    {
                        tempNode.Type = (int)temp.Type;
                        tempNode.Path = node.Path + "." + item.Key + "[]";
                        node.Children.Add(tempNode);
                        // Recursion into an array element happens only for non-empty objects;
                        // arrays of arrays or of scalars stop at this level.
                        if (temp is JObject && temp.HasValues)
                        {
                            BuildApiCallSchema(temp, tempNode);
                        }
                    }
                }
                else
                {
                    // Non-array values are added with a plain ".key" segment, and nested objects
                    // are recursed into while scalars end the branch.
                    var temp = item.Value;
                    if (temp is not null)
                    {
                        tempNode.Type = (int)temp.Type;
                        tempNode.Path = node.Path + "." + item.Key;
                        node.Children.Add(tempNode);
                        // HasValues is false for scalars and empty objects, so recursion stops
                        // there and an empty object becomes a leaf node.
                        if (temp.HasValues)
                        {
                            BuildApiCallSchema(temp, tempNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// apicall定时调度
        /// </summary>
        /// <param name="entity">更新后的ApiCall实体</param>
        /// <returns></returns>
        private async Task UpInsertCollectAsync(ApiCallEntity entity)
        {
            // The shared scheduler may not be running yet, so it is started before any job is
            // added.
            if (!_scheduler.IsStarted)
            {
                await _scheduler.Start();
            }
            // The job key is (call id, "ApiCallJob"), and the call id is also passed in the job
            // data under "id" for ApiCallJob to read; RequestRecovery asks Quartz to re-run the
            // job if the scheduler stops while it is executing.
            IJobDetail job = JobBuilder.Create<ApiCallJob>()
                .WithIdentity(entity.Id.ToString(), "ApiCallJob")
                .UsingJobData("id", entity.Id.ToString())
                .RequestRecovery()
                .Build();
            // Any previous job with the same key is removed first, so updating a call replaces its
            // schedule instead of failing on a duplicate key.
            await DeleteExistJob(job.Key);
            // The trigger shares the job's name and group; StartNow only sets the trigger's start
            // time, and the cron expression then decides the actual fire times.
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity(entity.Id.ToString(), "ApiCallJob")
              .ForJob(job)
              .StartNow()
              .WithCronSchedule(entity.CronExpression)
              .Build();
            // Registers the job and trigger together, which is why the old job with this key had
            // to be removed beforehand.
            await _scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// 删除作业
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private async Task DeleteCollectAsync(ApiCallEntity entity)
        {
            if (!_scheduler.IsStarted)
            {
                await _scheduler.Start();
            }
            // Lists every job key in the "ApiCallJob" group and matches this call by the name,
            // which holds the call id as text.
            var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("ApiCallJob"));
            // At most one job matches, because job names inside a group are unique in Quartz.
            var hasSyncJob = jobKeys.FirstOrDefault(e => e.Name == entity.Id.ToString());
            if (hasSyncJob is not null)
            {
                await DeleteExistJob(hasSyncJob);
            }
        }

        /// <summary>
        /// 执行一次只需执行一次apicall任务
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private async Task StartManualCollectAsync(ApiCallEntity entity)
        {
            if (!_scheduler.IsStarted)
            {
                await _scheduler.Start();
            }
            // 对已经存在的同步作业暂停
            var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("manualApiCallJob"));
            // Searches the manual group for a job already keyed to this call id.
            var syncJob = jobKeys.FirstOrDefault(e => e.Name == entity.Id.ToString());
            if (syncJob is not null)
            {
                // A job found there is paused before the new one-off job is scheduled.
                await _scheduler.PauseJob(syncJob);
            }
            // Uses the same job class and "id" data as the scheduled job, but in the
            // "manualApiCallJob" group, so the scheduled cron job in "ApiCallJob" is never
            // touched.
            IJobDetail job = JobBuilder.Create<ApiCallJob>()
                             .WithIdentity(entity.Id.ToString(), "manualApiCallJob")
                             .UsingJobData("id", entity.Id.ToString())
                             .RequestRecovery()
                             .Build();
            // Removes any earlier manual job for this call, since its key equals the key being
            // added.
            await DeleteExistJob(job.Key);
            // A trigger with no schedule fires once, right away, which gives a single immediate
            // collection run.
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity(entity.Id.ToString(), "manualApiCallJob")
              .StartNow()
              .Build();
            await _scheduler.ScheduleJob(job, trigger);
            // 恢复上一次的同步作业
            if (syncJob is not null)
            {
                // Resumes the key that was paused above, which is the same key the new one-off job
                // now uses.
                await _scheduler.ResumeJob(syncJob);
            }
        }

        /// <summary>
        /// Shared by the scheduling helpers to clear a job key before reuse or on removal; when the
        /// key is absent, nothing happens.
        /// </summary>
        private async Task DeleteExistJob(JobKey jobKey)
        {
            // Checked first so that delete and trigger cleanup run only for an existing job.
            if (await _scheduler.CheckExists(jobKey))
            {
                await _scheduler.DeleteJob(jobKey);
                // Triggers still returned for the key after the delete are paused and unscheduled
                // one by one, so no trigger for this job is left to fire.
                var triggers = await _scheduler.GetTriggersOfJob(jobKey);
                foreach (var item in triggers)
                {
                    await _scheduler.PauseTrigger(item.Key);
                    await _scheduler.UnscheduleJob(item.Key);
                }
            }
        }
    }
}
