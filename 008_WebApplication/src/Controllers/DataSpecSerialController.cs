/*
 * Serves a REST API over auto-numbering (serial) data specifications, covering paged listing,
 * create, bulk and single delete, fetch, JSON Patch, full update, counter reset and issuing serial
 * numbers. Each action checks its input, asks IDataSpecRepository to stage changes, and then calls
 * SaveAsync once so the spec change and its LogEntity are committed together. A SaveAsync result
 * of zero or less becomes a server error, except in ResetSerial. Create, PATCH and PUT first run a
 * name-uniqueness check built as an expression over DataSpecSerialEntity. Create, list and update
 * overwrite Type with DataSpecification.AutoNumbering, whatever the client sent.
 */
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.Interfaces;
using WebApplication.Filters;
using WebApplication.Extensions;
using WebApplication.Models;
using Renvevio.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;


namespace WebApplication.Controllers
{
    /// <summary>
    /// The class-level bearer authorization, token filter and known-exception filter apply to every
    /// action below. Most actions also add DesignerFilterAttribute, but GetSerialAsync and
    /// GetSerialNumber do not.
    /// </summary>
    [Route("api/v1/serialspecs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecSerialController : Controller
    {
        /// <summary>
        /// Typed logger injected through the constructor.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Holds the query, staging, reference-check and save methods that every action goes
        /// through.
        /// </summary>
        private readonly IDataSpecRepository _repository;

        /// <summary>
        /// Turns LoggingEvents and CoreString keys into the messages returned in error bodies and
        /// written to log entries.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;

        /// <summary>
        /// AutoMapper instance that converts between DataSpecSerialEntity and the resource classes
        /// in both directions.
        /// </summary>
        private readonly IMapper _mapper;


        public DataSpecSerialController(ILogger<DataSpecSerialController> logger
            , IDataSpecRepository dataSpecRepository
            , IStringLocalizer stringLocalizer
            , IMapper mapper)
        {
            _logger = logger;
            _repository = dataSpecRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 分页搜索规则
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] DataSpecPagingRequest request)
        {
            // A null request or failed model binding returns 400 before any repository call is
            // made.
            if (request == null || !this.ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError ));

            // The client cannot pick the Type filter, because it is replaced before the query
            // runs.
            request.Type = (int)DataSpecification.AutoNumbering;
            var specs = await _repository.GetDataSpecSerialList(request);
            IList<ShortDataSpecSerialResource> resources = _mapper.Map<IList<ShortDataSpecSerialResource>>(specs);
            // The pagination header is built from the repository result itself, not from the
            // mapped list, because only the repository result carries the paging data that
            // AddXPagination reads.
            Response.Headers.AddXPagination(specs);

            // A non-blank Fields value is passed to ToDynamic to shape each item to those fields.
            // A null, empty or whitespace value returns the full resources.
            return string.IsNullOrWhiteSpace(request.Fields) ? Ok(resources):Ok(resources.ToDynamic(request.Fields)); 
        }

        /// <summary>
        /// 增加规则
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] DataSpecSerialResource resource)
        {
            if (resource == null || !this.ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError ));

            // Type, creator id and creation time are set on the server after mapping, so any
            // values in the body for these are replaced.
            var entity = _mapper.Map<DataSpecSerialEntity>(resource);
            entity.Type = (int)DataSpecification.AutoNumbering;
            entity.CreateUser = ((UserPrincipal)HttpContext.User).Profile.Id;
            entity.CreateDate = System.DateTime.Now;

            // The expression matches another row with the same name and a different Id. For
            // example, if row 5 is named "A" and the new entity has Id 0 and Name "A", then 5 != 0
            // and the names match, so the request gets 409.
            System.Linq.Expressions.Expression<System.Func<DataSpecSerialEntity, bool>> expression = e => e.Id!=entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(expression))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Serial));

            await _repository.AddDataSpecSerial(entity);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Serial),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            // The log is only staged here; it is committed by the same SaveAsync call as the new
            // spec.
            await _repository.AddSystemLog(log);

            // ServerError is a controller extension used for failures after staging. It replaces
            // the success response when nothing was saved.
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Serial));

            resource = _mapper.Map<DataSpecSerialResource>(entity);
            // The Location header is built from the route named "GetSerialAsync", which must stay
            // equal to the Name on that GET action.
            return CreatedAtRoute("GetSerialAsync", new { id = entity.Id }, resource);
        }



        /// <summary>
        /// 删除规则列表
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteSerialList([FromBody] int[] list)
        {
            // Only a null body or failed binding is rejected; an empty array is handled next.
            if (list == null || !this.ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError ));

            // An empty id list is a no-op that returns 204 without calling the repository.
            if (!list.Any())
                return NoContent();

            // If any id in the list is still referenced, the whole batch is refused. The conflict
            // message names the spec, the referencing object, its table and its field, taken from
            // the returned reference.
            var dataRef = await _repository.CheckDataSpecReferenceAsync(list,Renvevio.DomainModels.DataSpecification.AutoNumbering);
            if (dataRef!=null )
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, dataRef.SpecName, dataRef.Name, dataRef.TableName, dataRef.FiledName));

            // The delete is staged and only becomes permanent at SaveAsync, after the log is
            // added.
            await _repository.DeleteSpecSerialList(list);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Serial),
                ObjectName = string.Join(',', list)
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Serial));

            return NoContent();
        }


        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            // A missing id gives 404 before the reference check, so unknown ids never reach the
            // conflict path.
            var entity = await _repository.GetSerialEntityAsync(id);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Serial));

            // The id is wrapped in a one-element list so the same reference check as the bulk
            // delete is reused.
            var dataRef = await _repository.CheckDataSpecReferenceAsync(new List<int>{id},Renvevio.DomainModels.DataSpecification.AutoNumbering);
            if (dataRef!=null )
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, dataRef.SpecName, dataRef.Name, dataRef.TableName, dataRef.FiledName));

            await _repository.DeleteSpecSerial(entity);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Serial),
                ObjectId=entity.Id,
                ObjectName=entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Serial));
            // This action returns 200 with no body, while the bulk delete returns 204.
            return Ok();
        }

        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}", Name = "GetSerialAsync")]
        public async Task<IActionResult> GetSerialAsync(int id)
        {
            // A null entity gives 404; otherwise the entity is mapped to the full resource.
            var specEntity = await _repository.GetSerialEntityAsync(id);
            if (specEntity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Serial));

            var resource = _mapper.Map<DataSpecSerialResource>(specEntity);
            return Ok(resource);
        }

        /// <summary>
        /// 增量更新规则
        /// </summary>
        /// <param name="id"></param>
        /// <param name="patchdoc"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}",Name = "PatchUpdateSerial")]
        public async Task<IActionResult> PatchUpdateSerial(int id, [FromBody] JsonPatchDocument<DataSpecSerialResource> patchdoc)
        {
            if (patchdoc == null || !this.ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError ));

            var entity = await _repository.GetSerialEntityAsync(id);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Serial));

            // The patch is applied to a resource copy of the loaded entity and then mapped back
            // onto that same entity instance, so fields the resource does not carry keep their
            // stored values.
            var resource = _mapper.Map<DataSpecSerialResource>(entity);
            patchdoc.ApplyTo(resource);

            _mapper.Map(resource, entity);

            // The check runs after the patch so that the new name is tested, and this row is
            // excluded by its own Id.
            System.Linq.Expressions.Expression<System.Func<DataSpecSerialEntity, bool>> expression = e => e.Id!=entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(expression))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Serial));
            // Unlike the other mutating actions, this one stages no LogEntity before saving.
            await _repository.PatchSerial(entity);
            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Serial));

            return NoContent();
        }

        /// <summary>
        /// 修改规则
        /// </summary>
        /// <param name="id"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id,[FromBody] DataSpecSerialResource resource)
        {
            if ( resource == null || !this.ModelState.IsValid)
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError ));

            // The body is mapped to a new entity instead of loading the stored one, so every
            // mapped field comes from the request. The route id then overrides any id in the body.
            var entity = _mapper.Map<DataSpecSerialEntity>(resource);
            entity.Id = id;
            entity.Type = (int)DataSpecification.AutoNumbering;
            // Excluding the row's own Id lets an update keep its current name while still blocking
            // a name already used by another row.
            System.Linq.Expressions.Expression<System.Func<DataSpecSerialEntity, bool>> expression = e => e.Id!=entity.Id && e.Name == entity.Name;
            if (await _repository.CheckConflictAsync(expression))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Serial));

            await _repository.UpdateSerial(entity);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Serial),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Serial));

            // Runs only after a successful save, and its outcome does not change the 200 response.
            await _repository.RemoveOtherSerialCycle(entity);
            
            return Ok();
        }

        /// <summary>
        /// 重置流水号起点
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/reset", Name="ResetSerial")]
        public async Task<IActionResult> ResetSerial(int id)
        {
            var entity = await _repository.GetSerialEntityAsync(id);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Serial));

            // The repository performs the reset of the serial's starting point; the controller
            // only stages it and the log.
            await _repository.ResetSpecSerial(entity);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectReSet, CoreString.Serial),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // The SaveAsync count is not inspected here, so the action returns 200 whatever number
            // it reports.
            await _repository.SaveAsync();
            return Ok();
        }

        /// <summary>
        /// 获取流水号
        /// </summary>
        /// <param name="id">规则ID</param>
        /// <param name="request">记录ID</param>
        /// <returns></returns>
        [HttpGet("{id}/output")]
        public async Task<IActionResult> GetSerialNumber(int id,[FromQuery] DataSpecSerialRequest request)
        {
            var entity = await _repository.GetSerialEntityAsync(id);
            if (entity == null)
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Serial));

            // State and RecordNum are overwritten before the request reaches the repository, so
            // the client's values for them are ignored.
            request.State = (int)SerialCodeState.Used;
            request.RecordNum = 0;
            var user = ((UserPrincipal)HttpContext.User).Profile;
            var list = await _repository.GetSerialNumber(entity,request,user);
            // The repository signals failure with a null list, which becomes a server error
            // reported with the add-failure message.
            if (list == null)
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Serial));

            // The response echoes the caller's RecordId alongside the numbers that were issued.
            return Ok(new {recordId=request.RecordId,serialNumbers=list }); 
            
        }


    }
}
