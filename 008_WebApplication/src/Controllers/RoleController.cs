/*
 * REST endpoints for roles under api/v1/roles: listing, single lookup, the departments and
 * permissions linked to a role, and create, update, patch and delete. Every action needs a Bearer
 * token and runs through the token and known-exception filters. Write actions also pass the
 * designer filter. Each write follows the same order: check that the role and any referenced owner
 * category exist, check the name is unique, call the repository mutators and AddSystemLog, then
 * make one SaveAsync call. The count that SaveAsync returns decides between a success and an error
 * response.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.DomainModels;
using Renvevio.Resources;
using Renvevio.Interfaces;
using Serilog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using WebApplication.Filters;
using WebApplication.Models;
using WebApplication.ResourcesRequest;

namespace WebApplication.Controllers
{
    [Route("api/v1/roles")]
    [ApiController]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class RoleController : Controller
    {
        /// <summary>
        /// Repository for role reads and writes, the existence and uniqueness checks, system log
        /// entries and the final SaveAsync.
        /// </summary>
        private readonly IRoleRepository _repository;
        /// <summary>
        /// Builds the localized messages returned in NotFound, Conflict, BadRequest and
        /// server-error bodies and in log operation names.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Maps role, department and permission entities to their resource types for responses and
        /// to RoleUpdateResource for patching.
        /// </summary>
        private readonly IMapper _mapper;
        public RoleController(IRoleRepository roleRepository, IStringLocalizer stringLocalizer, IMapper mapper)
        {
            _repository = roleRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }
        /// <summary>
        /// Gets the list of (角色资源) 角色.
        /// </summary>
        /// <returns>An IActionResult containing the list of 角色.</returns>
        // GET api/v1/roles
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery]RolePagingRequest request)
        {
            // A non-zero DeptId takes priority over PageType: it returns that department's roles
            // with no pagination header.
            if (request.DeptId != 0)
            {
                var roleList = await _repository.GetRoles(request.DeptId);

                var resources = _mapper.Map<IList<RoleResource>>(roleList);

                return Ok(resources);
            }
            else if (request.PageType < 0)
            {
                // A negative PageType selects the paged query, and only this branch writes the
                // X-Pagination header from the paged result.
                var roleList = await _repository.GetRoleList(request);
                var resources = _mapper.Map<IList<RoleResource>>(roleList);
                Response.Headers.AddXPagination(roleList);
                return Ok(resources);
            }
            else
            {

                // Any PageType of zero or more, with DeptId 0, returns the whole list unpaged.
                var roleList = await _repository.GetRoleListNoPage(request);
                var resources = _mapper.Map<IList<RoleResource>>(roleList);
                return Ok(resources);
            }
        }

        /// <summary>
        /// Gets the (角色资源) 角色 by the specified identifier.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <returns>An IActionResult containing the 角色.</returns>
        // GET api/v1/roles/5
        [HttpGet("{id}",Name="GetRole")]
        public async Task<IActionResult> GetRole(int id)
        {
            var role = await _repository.GetEntityAsync<RoleEntity>(e => e.Id == id);
            if (role == null)
            {
                // A missing id gives 404 with a localized "role does not exist" message instead of
                // an empty body.
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Role));
            }
            var resources = _mapper.Map<RoleResource>(role);
            return Ok(resources);
        }

        /// <summary>
        /// Gets the list of roles (角色资源) 角色 by the specified identifier.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <param name="request">The paging request.</param>
        /// <returns>An IActionResult containing the 角色.</returns>
        [HttpGet("{id}/departments")]
        public async Task<IActionResult> GetRoleDepartmentsList(int id, [FromQuery]RolePagingRequest request)
        {
            // CheckConflictAsync serves here as an existence test: false means no role has this
            // id, so the request gets 404.
            if (!(await _repository.CheckConflictAsync<RoleEntity>(e => e.Id == id)))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            // The route id overrides any RoleId sent in the query string, so the repository
            // filters by the role in the path.
            request.RoleId = id;
            var result = await _repository.GetRoleDepartmentList(request);
            var resources = _mapper.Map<IList<ShortDepartmentResource>>(result);
            // The pagination header is taken from the repository result before mapping, because
            // the mapped list carries no paging data.
            Response.Headers.AddXPagination(result);

            return Ok(resources);
        }


        [HttpGet("{id}/permissions")]
        public async Task<IActionResult> GetRolePermissionsList(int id, [FromQuery]RolePagingRequest request)
        {
            // Rejects a missing or invalid query model before any database work is done.
            if (request == null||!ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            if( !(await _repository.CheckConflictAsync<RoleEntity>(e => e.Id == id)))
            {
            return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            request.RoleId = id;
            var result = await _repository.GetRolePermissionList(request);
            Response.Headers.AddXPagination(result);
            var resources = _mapper.Map<IList<PermissionResource>>(result);

            return Ok(resources);
        }

        /// <summary>
        /// Updates the specified (角色资源) 角色.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <param name="depts">The departments list to update.</param>
        /// <returns>An IActionResult.</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/departments",Name="UpdateRoleDepartments")]
        public async Task<IActionResult> UpdateRoleDepartments(int id, [FromBody] IEnumerable<int> depts)
        {
            // A null body is refused. An empty array passes on to UpdateRoleDepartments.
            if (depts == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            if (!(await _repository.CheckConflictAsync<RoleEntity>(e => e.Id == id)))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            // save the dpertment
            await _repository.UpdateRoleDepartments(id, depts.ToList());
            // The log records the submitted department ids as a comma-joined string. For example,
            // [3,5] becomes "3,5".
            var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate,CoreString.RoleDepartment), ObjectId = id, ObjectName = string.Join<int>(',', depts) ?? "" };
          await _repository.AddSystemLog(log);
                // A save count of zero or less returns 204 rather than an error. Any positive
                // count returns 200 with no body.
                if (await _repository.SaveAsync() <= 0)
            {
                return NoContent();
            }
            return Ok();
        }

        /// <summary>
        /// Create the specified (角色资源) 角色.
        /// </summary>
        /// <param name="request">(角色资源），包含父id.</param>
        /// <returns>An IActionResult.</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name="CreateRoleDepartments")]
        public async Task<IActionResult> CreateRoleDepartments([FromBody]RoleDepartmentCreateRequest request)
        {
            // Id 0, Type 0, State true and the creator taken from the authenticated UserPrincipal
            // are fixed by the server. Only Owner and Name come from the request.
            var entity = new RoleEntity()
            {
                Id = 0,
                Owner = request.Owner,
                Name = request.Name,
                Type = 0 ,
                State = true,
                CreateUser = ((UserPrincipal)HttpContext.User).Profile.Id,
                CreateDate = DateTime.Now
            };
            // The owner must be an existing category of Role type. If not, the response is 409
            // rather than 404.
            if(!(await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == entity.Owner&& e.Type == (int)CategoryType.Role)))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Department));
            }
            // With Id 0 the exclusion matches every stored role, so any existing role with the
            // same name blocks creation.
            if ((await _repository.CheckConflictAsync<RoleEntity>(e => e.Id != entity.Id && e.Name == entity.Name)))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,CoreString.Role));
            }
            await _repository.AddRole(entity);
            var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Role), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);
            // Department links are written only when Depts is present. They go through the same
            // SaveAsync call as the role and its log entry.
            if (request.Depts != null)
            {
                await _repository.UpdateRoleDepartments(entity.Id, request.Depts.ToList());

            }
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Role));
            }
            var resources = _mapper.Map<RoleResource>(entity);

            // Answers 201 with a Location header built from the GetRole route and the new entity's
            // Id.
            return CreatedAtRoute("GetRole", new {  entity.Id }, resources);
        }

        /// <summary>
        /// Updates the specified (角色资源) 角色.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <param name="request">The 角色 to update.</param>
        /// <returns>An IActionResult.</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}",Name="UpdateRole")]
        public async Task<IActionResult> UpdateRole(int id, [FromBody] RoleDepartmentCreateRequest request)
        {
            var entity = await _repository.GetEntityAsync<RoleEntity>(e => e.Id == id,null,true );
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            // Roles whose Type is a defined DefaultRoles value are protected: they cannot be
            // renamed.
            if (Enum.IsDefined(typeof(DefaultRoles), entity.Type))
            {
                if(entity.Name!= request.Name)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotUpdateDefaultRole));
                // All() is true for an empty list, so both an empty array and an all-positive list
                // count as replacing the departments. A null list does not.
                var dept_should_update = request.Depts != null && request.Depts.All(e => e > 0);
                if (dept_should_update)
                {
                    // The replacement is refused only if this role also holds a permission row
                    // with a negative DeptId. For example, Depts [2,7] plus a permission with
                    // DeptId -1 gives 409.
                    dept_should_update =await _repository.CheckConflictAsync<PermissionEntity>(e => e.RoleId == id && e.DeptId < 0);
                }
                if (dept_should_update)
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotDeleteSysRolePermission));
            }
            // The name is assigned before the uniqueness check. The check excludes this role's own
            // id, so keeping the current name is not a conflict.
            entity.Name = request.Name;
            if ((await _repository.CheckConflictAsync<RoleEntity>(e => e.Id != entity.Id && e.Name == entity.Name)))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,CoreString.Role));
            }
           if (request.Depts != null)
            {
                await _repository.UpdateRoleDepartments(entity.Id, request.Depts.ToList());

            }
            // When Depts is null the description is just "deptments:" with nothing after it.
            var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Role), Description= "deptments:"+string.Join<int>(',',request.Depts ?? Enumerable.Empty<int>()), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,CoreString.Role));
            }
            return NoContent();

        }

        /// <summary>
        /// Deletes the specified 角色.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <returns>An IActionResult.</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRole(int id)
        {
            var entity = await _repository.GetEntityAsync<RoleEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            // Defined default role types can never be deleted. Only custom roles reach DeleteRole.
            if (Enum.IsDefined(typeof(DefaultRoles), entity.Type))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotDeleteDefaultRole));
            }
            await _repository.DeleteRole(entity);
            var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Role), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);

            // The delete and its log entry are committed together. A count of zero or less is
            // reported as a server error.
            if (await _repository.SaveAsync() <= 0)

            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError,CoreString.Role));
            }
            return NoContent();

        }


        /// <summary>
        /// Updates the specified (角色资源) 角色.
        /// </summary>
        /// <param name="id">The identifier of the 角色.</param>
        /// <param name="patchDoc">The 角色 to update.</param>
        /// <returns>An IActionResult.</returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}")]
        public async Task<IActionResult> UdpateRoleProperty(int id, JsonPatchDocument<RoleUpdateResource> patchDoc)
        {
            var entity = await _repository.GetEntityAsync<RoleEntity>(e => e.Id == id, null, true);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Role));
            }
            // The patch is applied to a resource copy of the entity, so an invalid path changes
            // only the copy until values are copied back below.
            var patch = _mapper.Map<RoleUpdateResource>(entity);
            patchDoc.ApplyTo(patch);
            // Only one kind of change is applied per request. A rename wins, and any Owner or Seq
            // change sent with it is ignored.
            if (patch.Name != entity.Name)
            {
                // A patch that clears the name is refused with an empty-value conflict.
                if (string.IsNullOrEmpty(patch.Name))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict,CoreString.Role));

                }
                if (await _repository.CheckConflictAsync<RoleEntity>(e => e.Id != entity.Id && e.Name == patch.Name))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.Role));
                }
                entity.Name = patch.Name;
            }
            else if (patch.Owner == entity.Owner && patch.Seq != entity.Seq)
            {
                entity.Seq = patch.Seq;
                await _repository.UpdateRolePositionAsync(entity);
            }
            else if (patch.Owner != entity.Owner)
            {
                // Moving to another owner needs that id to be an existing Role-type category. Seq
                // is taken from the patch along with the new owner.
                if (!await _repository.CheckConflictAsync<CategoryEntity>(e => e.Id == patch.Owner &&(int)CategoryType.Role ==e.Type ))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist,CoreString.Department));
                }
                entity.Seq = patch.Seq;
                entity.Owner = patch.Owner;
                await _repository.UpdateRolePositionAsync(entity);
            }
            else
            {
                // A patch that changes none of Name, Owner or Seq is a parameter error.
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            var log = new LogEntity() { Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Role), ObjectId = entity.Id, ObjectName = entity.Name };
            await _repository.AddSystemLog(log);
            // Unlike the other writes, only a negative count counts as failure here, so a save
            // that returns 0 still answers 200 with the role.
            if (await _repository.SaveAsync() < 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,CoreString.Role));
            }
            var resources =_mapper.Map<RoleResource>(entity);
            return  Ok(resources);
        }
    }
}
