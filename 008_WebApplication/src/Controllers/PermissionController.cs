/*
 * Serves the permission endpoints under api/v1/permissions to bearer-authenticated callers, with
 * token and known-exception filters on every action and a designer filter on the write actions and
 * the template actions. The listing action returns either a paged flat list or a tree grouped by
 * role or by department. The delete and update actions all follow the same order: validate the
 * input, check that the permission exists, queue a system log entry alongside the change, then
 * call SaveAsync once and turn its affected-row count into the response. Template actions use an
 * ITemplatePermissionRepository injected per action instead of the controller's organization
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.Filters;
using WebApplication.Models;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Class-level filters apply to every action, and the designer filter further restricts the
    /// write and template actions.
    /// </summary>
    [Route("api/v1/permissions")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class PermissionController : Controller
    {
        private readonly ILogger _logger;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Shared by all actions except the template ones; each write action relies on a single
        /// SaveAsync through it to persist both the log entry and the change.
        /// </summary>
        private readonly IOrganizationRepository _repository;

        public PermissionController(ILogger<PermissionController> logger,
            IOrganizationRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _mapper = mapper;
            _repository = repository;
            _stringLocalizer = stringLocalizer;
        }

        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] PermissionPagingRequest request)
        {
            IList<PermissionResource> permissionResource;
            // Group 0 returns the paged list and adds the X-Pagination header; any other group
            // value fetches through GetPermissions and sends no pagination header.
            if (request.Group == 0)
            {
                var permissions = await _repository.GetPermissionList(request);
                permissionResource = _mapper.Map<IList<PermissionResource>>(permissions);
                Response.Headers.AddXPagination(permissions);
            }
            else
            {
                var list = new List<PermissionEntity>();
                var permissions = await _repository.GetPermissions(request);
                switch (request.Group)
                {
                    case 1:
                        {
                            // Each distinct role becomes one parent node, and the first permission
                            // with that role is reused as the parent object, so a repository
                            // entity is changed in place.
                            foreach (var g in permissions.GroupBy(p => p.RoleId).ToList())
                            {
                                var item = permissions.First(p => p.RoleId == g.Key);
                                // The ToList copies every member of the group, the parent
                                // included, before the next lines overwrite the parent's fields,
                                // so the parent's child copy keeps its real Id and department.
                                item.Children = g.Select(e => new PermissionEntity
                                {
                                    Id = e.Id,
                                    RoleId = e.RoleId,
                                    RoleName = e.RoleName,
                                    DeptId = e.DeptId,
                                    DeptName = e.DeptName,
                                    DeptFullName = e.DeptFullName
                                }).ToList();
                                // For example, permissions (Id 5, role 2, dept 7) and (Id 6, role
                                // 2, dept 8) give one parent with Id 2, DeptId 0 and an empty
                                // DeptName, plus children 5 and 6; a null role gives Id 0.
                                item.Id = item.RoleId ?? 0;
                                item.DeptId = 0;
                                item.DeptName = string.Empty;
                                list.Add(item);
                            }

                            permissionResource = _mapper.Map<IList<PermissionResource>>(list);
                            break;
                        }
                    case 2:
                        {
                            // Mirrors the role grouping, keyed by department, so the parent
                            // carries the department id and has its role fields cleared.
                            foreach (var g in permissions.GroupBy(p => p.DeptId).ToList())
                            {
                                var item = permissions.First(p => p.DeptId == g.Key);
                                item.Children = g.Select(e => new PermissionEntity
                                {
                                    Id = e.Id,
                                    RoleId = e.RoleId,
                                    RoleName = e.RoleName,
                                    DeptId = e.DeptId,
                                    DeptName = e.DeptName,
                                    DeptFullName = e.DeptFullName
                                }).ToList();
                                item.Id = item.DeptId ?? 0;
                                item.RoleId = 0;
                                item.RoleName = string.Empty;
                                list.Add(item);
                            }

                            permissionResource = _mapper.Map<IList<PermissionResource>>(list);
                            break;
                        }
                    // Group values other than 1 and 2 return the fetched permissions without
                    // grouping.
                    default:
                        permissionResource = _mapper.Map<IList<PermissionResource>>(permissions);
                        break;
                }
            }

            return Ok(permissionResource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePermission(int id)
        {
            // System permissions are refused with 409 before existence is checked, so a system
            // permission is never reported as missing.
            if (await _repository.CheckSystemPermissionAsync(e => e.Id == id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotDeleteSysRolePermission));
            }

            // A false result here is answered with 404 for the permission.
            if (!await _repository.CheckConflictAsync<PermissionEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            var uc = ((UserPrincipal)HttpContext.User).Profile;
            // The log entry is queued before the delete, and the SaveAsync below commits both; a
            // count of zero or less gives a server error.
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Permission),
                ObjectId = id
            });
            await _repository.DeletePermissionList(new[] { id });
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Permission));
            }

            _logger.LogInformation("permission {id} delete by {uid} {username} in {solution}", id, uc.Id, uc.Name, uc.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete(Name = nameof(DeletePermissionList))]
        public async Task<IActionResult> DeletePermissionList([FromBody] int[] id)
        {
            // A missing or empty id array returns 200 without touching the repository.
            if (id == null || id.Length == 0)
            {
                return Ok();
            }

            // If any id in the batch is a system permission, the whole batch is refused.
            if (await _repository.CheckSystemPermissionAsync(e => id.Contains(e.Id)))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NotDeleteSysRolePermission));
            }

            if (!await _repository.CheckConflictAsync<PermissionEntity>(e => id.Contains(e.Id)))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            var uc = ((UserPrincipal)HttpContext.User).Profile;
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Permission),
                ObjectName = string.Join(',', id) ?? ""
            });
            await _repository.DeletePermissionList(id);
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.Permission));
            }

            _logger.LogInformation("permission list {id} delete by {uid} {username} in {solution}", id, uc.Id, uc.Name, uc.Solution);
            return NoContent();
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/users")]
        public async Task<IActionResult> UpdateUserPermission(int id, [FromBody] List<UserUpdateResource> list)
        {
            // An invalid model, a null list or an empty list all give 400.
            if (!ModelState.IsValid || list == null || list.Count == 0)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Duplicate user ids are rejected; for ids 4 and 4 the distinct count is 1 against a
            // list count of 2.
            if (list.Select(u => u.Id).Distinct().Count() != list.Count)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            if (!await _repository.CheckConflictAsync<PermissionEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            // Entries with State true are users to add to the permission and entries with State
            // false are users to remove, so each user lands in exactly one list.
            var add = list.Where(e => e.State).Select(e => e.Id).ToList();
            var remove = list.Where(e => !e.State).Select(e => e.Id).ToList();
            var uc = ((UserPrincipal)HttpContext.User).Profile;
            // The caller's id goes to the repository along with the add and remove lists.
            await _repository.UpdateUserPermission(id, add, remove, uc.Id);
            await _repository.AddSystemLog(new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.UserPermission),
                Description = "add permission with user id:" + string.Join(',', add) + ";remove permission with user id: " + string.Join(',', remove)
            });

            // When nothing is saved the action answers 204, while a successful save answers 200.
            if (await _repository.SaveAsync() <= 0)
            {
                return NoContent();
            }

            _logger.LogInformation("permission {id} update by {uid} {username} in {solution}, add {add} remove {remove}", id, uc.Id, uc.Name, uc.Solution, add, remove);
            return Ok();
        }

        [HttpGet("{id}/users")]
        public async Task<IActionResult> GetUserUnderPermission(int id, [FromQuery] UserPagingRequest request)
        {
            if (!await _repository.CheckConflictAsync<PermissionEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            // The route id replaces any PermissionId supplied in the query.
            request.PermissionId = id;
            var users = await _repository.GetUserListUnderDeptAndPermission(request);
            Response.Headers.AddXPagination(users);
            var resource = _mapper.Map<IList<ShortUserResource>>(users);
            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates", Name = nameof(GetPermissionTemplates))]
        public async Task<IActionResult> GetPermissionTemplates(int id, [FromQuery] TemplatePermissionPagingRequest request, [FromServices] ITemplatePermissionRepository repository)
        {
            // The repository parameter comes from the service container for this action only, not
            // from the controller's constructor.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            if (!await repository.CheckConflictAsync<PermissionEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            // The route id replaces any Id supplied in the query before the paged lookup.
            request.Id = id;
            var templates = await repository.GetPermissionTemplateListAsync(request);
            var resource = _mapper.Map<IList<ShortTemplatePermissionResource>>(templates);
            Response.Headers.AddXPagination(templates);
            return Ok(resource);
        }

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/templates", Name = nameof(UpdatePermissionTemplates))]
        public async Task<IActionResult> UpdatePermissionTemplates(int id, [FromBody] ShortTemplatePermissionListResource resource, [FromServices] ITemplatePermissionRepository repository)
        {
            // A null body, a null Permission list or an empty one all give 400.
            if (resource?.Permission == null || !resource.Permission.Any())
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The entity itself is loaded, not just checked for existence, because its DeptId is
            // copied onto every template entry.
            var permission = await repository.GetEntityAsync<PermissionEntity>(e => e.Id == id);
            if (permission == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Permission));
            }

            var entity = _mapper.Map<IList<TemplatePermissionEntity>>(resource.Permission);
            foreach (var e in entity)
            {
                // Each mapped entry is tied to the route permission and its department; a
                // permission without a department gives DeptId 0.
                e.PermissionId = id;
                e.DeptId = permission.DeptId ?? 0;
            }

            await repository.UpdateTemplatePermissionAsync(entity);
            // Only a negative count is treated as failure, so a save that changes zero rows still
            // returns 200.
            if (await repository.SaveAsync() < 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Template));
            }

            return Ok();
        }
    }
}
