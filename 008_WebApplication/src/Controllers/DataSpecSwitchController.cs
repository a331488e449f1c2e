/*
 * Exposes an authenticated REST API for listing, reading, creating, updating and deleting data
 * specifications of the switch kind. Every action that writes follows the same path: validate the
 * input, reject it on a name conflict or an existing reference, stage the change and an audit log
 * entry through the repository, then commit both with one SaveAsync call. A SaveAsync count of
 * zero or less is returned as a server error. Entities and API resources are converted both ways
 * with AutoMapper, and the type is pinned to Switch so callers cannot reach other specification
 * kinds.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;
using Renvevio;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.Extensions.Logging;
using WebApplication.Extensions;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 数据规格
    /// </summary>
    [Route("api/v1/switchspecs")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DataSpecSwitchController : Controller
    {
        readonly ILogger _logger;
        /// <summary>
        /// Stages adds, updates, deletes and log entries; none of them persist until SaveAsync is
        /// called.
        /// </summary>
        readonly IDataSpecRepository _repository;
        readonly IStringLocalizer _stringLocalizer;
        readonly IMapper _mapper;

        /// <summary>
        /// 数据规格
        /// </summary>
        /// <param name="mapper">AutoMapper</param>
        public DataSpecSwitchController(ILogger<DataSpecSwitchController> logger,
            IDataSpecRepository dataSpecRepository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            this._logger = logger;
            this._repository = dataSpecRepository;
            this._stringLocalizer = stringLocalizer;
            this._mapper = mapper;
        }


        /// <summary>
        /// 获取分页数据规格切换器
        /// </summary>
        /// <remarks>
        /// 
        ///    GET api/v1/switchspecs
        /// 
        /// </remarks>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] DataSpecPagingRequest request)
        {
            // A missing query object and a failed validation both get the same ParameterError
            // message.
            if (request == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Any Type sent in the query is overwritten, so the listing only ever returns switch
            // specifications.
            request.Type = (int)DataSpecification.Switch;
            var result = await _repository.GetDataSpecSwitchListAsync(request);
            // The same repository result feeds both the mapped response body and the pagination
            // header below.
            var resources = _mapper.Map<System.Collections.Generic.IList<ShortDataSpecSwitchResource>>(result);

            Response.Headers.AddXPagination(result);

            // A blank Fields value returns full resources; otherwise the list is reshaped by
            // ToDynamic using the requested field names.
            return string.IsNullOrWhiteSpace(request.Fields) ? Ok(resources) :
                                  Ok(resources.ToDynamic(request.Fields));
        }

        /// <summary>
        /// 添加数据规格切换器
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] DataSpecSwitchResource resource)
        {
            if(resource == null
                || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // The authenticated principal must be a Models.UserPrincipal or this cast throws; its
            // profile id becomes the creator.
            var userProfile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<DataSpecSwitchEntity>(resource);
            // Any id sent by the client is discarded, and the conflict check below then compares
            // the name against every row whose id is not 0.
            entity.Id = 0;
            entity.Type = (int)DataSpecification.Switch;
            entity.CreateUser = userProfile.Id;
            entity.CreateDate = System.DateTime.Now;
            // Example: creating "Main" while row 5 is already named "Main" gives 5 != 0 and equal
            // names, so the call returns 409 and nothing is staged.
            if (await _repository.CheckConflictAsync<DataSpecSwitchEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Switch));
            }
            await _repository.AddSwitchEntityAsync(entity);

            // The log entry is staged alongside the new entity so that the single SaveAsync below
            // commits both together.
            await _repository.AddSystemLog(new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Switch), ObjectId = entity.Id, ObjectName = entity.Name });
            // The count returned by SaveAsync is treated as rows written; zero or less becomes a
            // 500 through the ServerError extension.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Switch));
            }
            // The response is mapped from the entity rather than echoing the request, so it
            // carries the values set in this method.
            resource = _mapper.Map<DataSpecSwitchResource>(entity);
            // The route name must match the Name on GetSwitchAsync, or the Location header cannot
            // be built.
            return CreatedAtRoute("GetSwitchAsync", new { entity.Id }, resource);
        }

        /// <summary>
        ///  批量删除数据规格切换器
        /// </summary>
        /// <param name="list">List of id</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete]
        public async Task<IActionResult> DeleteEntityList([FromBody] int[] list)
        {
            if (list == null
               || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // An empty array returns 204 without touching the repository or writing a log entry.
            if (!list.Any())
            {
                return NoContent();
            }
            // A non-null result describes a reference to one of the ids and blocks the whole
            // batch, so nothing is deleted.
            var result = await _repository.CheckDataSpecReferenceAsync(list, DataSpecification.Switch);
            if (result != null)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, result.SpecName, result.Name, result.TableName, result.FiledName));
            }

         
            await _repository.DeleteSwitchListAsync(list);
            var userProfile = ((Models.UserPrincipal)HttpContext.User).Profile;
            // The log records the ids as one string, for example [3,7,9] becomes "3,7,9", with no
            // single ObjectId.
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Switch),
                ObjectName = string.Join(',', list)
            });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Switch));
            }
            return Ok();
        }

        /// <summary>
        ///  获取指定数据规格切换器
        /// </summary>
        /// <param name="id">Id</param>
        [HttpGet("{id}", Name = "GetSwitchAsync")]
        public async Task<IActionResult> GetSwitchAsync(int id)
        {
            // Unlike the other actions, this read carries no DesignerFilterAttribute and is the
            // target of CreatedAtRoute in Create.
            var entity = await _repository.GetSwitchEntityAsync(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Switch));
            }
            var resource = _mapper.Map<DataSpecSwitchResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        ///  删除指定数据规格切换器
        /// </summary>
        /// <param name="id">Id</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            // Existence is checked before references, so an unknown id yields 404 rather than 409.
            var entity = await _repository.GetSwitchEntityAsync(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Switch));
            }
            var userProfile = ((Models.UserPrincipal)HttpContext.User).Profile;
            // The single id is wrapped in a list so it goes through the same reference check as
            // the batch delete.
            var result = await _repository.CheckDataSpecReferenceAsync(new System.Collections.Generic.List<int> { id }, DataSpecification.Switch);
            if(result != null)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DataSpecReferenced, result.SpecName, result.Name, result.TableName, result.FiledName));
            }
            await _repository.DeleteSwitchEntityAsync(entity);
            // The log entry is staged after the delete, and both are committed together by
            // SaveAsync.
            await _repository.AddSystemLog(new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Switch), ObjectId = entity.Id, ObjectName = entity.Name });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Switch));
            }
            return Ok();
        }


        /// <summary>
        ///  更新指定数据规格切换器
        /// </summary>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] DataSpecSwitchResource resource)
        {
            if (resource == null
                || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var userProfile = ((Models.UserPrincipal)HttpContext.User).Profile;
            var entity = _mapper.Map<DataSpecSwitchEntity>(resource);
            // The route id overrides any id in the body, and it also excludes this row from its
            // own name conflict check.
            entity.Id = id;
            entity.Type = (int)DataSpecification.Switch;
           
         
            // Example: renaming row 4 to "Main" passes if only row 4 has that name, but returns
            // 409 if row 6 is already "Main".
            if (await _repository.CheckConflictAsync<DataSpecSwitchEntity>(e => e.Id != entity.Id && e.Name == entity.Name))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Switch));
            }
            await _repository.UpdateSwitchEntityAsync(entity);
            await _repository.AddSystemLog(new LogEntity { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Switch), ObjectId = entity.Id, ObjectName = entity.Name });
            // If SaveAsync reports zero or fewer rows written, the update and its log entry are
            // answered with a 500 response.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Switch));
            }
            return Ok();
        }
    }
}
