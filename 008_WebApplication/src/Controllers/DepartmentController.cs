/*
 * Serves the department REST endpoints: reading the tree or one department; creating, updating,
 * patching and deleting departments; listing a department's users; importing departments and users
 * from JSON or Excel; and pulling departments from LDAP, WorkWeChat or DingTalk. Write actions
 * stage their changes and a system log entry on _repository, then call SaveAsync, and a count of
 * zero or less becomes a 500. When a name or parent changes, UpdateDepartmentStructure runs only
 * after that first save succeeds, followed by a second save. The JSON and Excel imports validate
 * names and codes, then hand off to BatchUpdateDepartment or BatchUpdateUser, which resolve
 * parents and roles before one final save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using IdentityModel.Client;
using OfficeOpenXml;
using Refit;
using WebApplication.Filters;
using WebApplication.Extensions;
using Renvevio.Interfaces;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using WebApplication.Models;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Options;
using Renvevio.Request;
using Renvevio.Resources;
using WebApplication.ResourcesRequest;

namespace WebApplication.Controllers
{
    /// <summary>
    /// 机构控制器
    /// </summary>
    [Route("api/v1/departments")]
    [ApiController]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class DepartmentController : Controller
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The one repository for departments, users, logs and external sync. Actions stage work on
        /// it and then call its SaveAsync, whose returned count decides success.
        /// </summary>
        private readonly IOrganizationRepository _repository;
        /// <summary>
        /// Read only in BatchUpdateUser, to match imported role names against the existing roles.
        /// </summary>
        private readonly IRoleRepository _roleRepository;
        /// <summary>
        /// Builds the localized messages for most error responses from a LoggingEvents key, with
        /// CoreString values or row names as format arguments.
        /// </summary>
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Maps entities to resources and back. In PatchDepartment it also copies the patched
        /// values onto the loaded entity.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="repository"></param>
        /// <param name="mapper"></param>
        /// <param name="stringLocalizer"></param>
        public DepartmentController(
            ILogger<DepartmentController> logger,
            IOrganizationRepository repository,
            IRoleRepository roleRepository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _repository = repository;
            _roleRepository = roleRepository;
            _stringLocalizer = stringLocalizer;
            _mapper = mapper;
        }

        /// <summary>
        /// 获取单位的机构树
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // Loads the flat list of departments. The tree is built from it here, in memory.
            var entities = await _repository.GetDepartmentList();
            var resources = _mapper.Map<List<DepartmentResource>>(entities);

            // The root is the department with Id -1. Without it there is no tree to return, so the
            // response is 404.
            var root = resources.FirstOrDefault(item => item.Id == -1);
            if (root == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist,
                    CoreString.Department));
            }

            // Breadth-first build: each dequeued node gets as Children the rows whose ParentId
            // equals its Id, sorted by Seq, and those children are queued in turn. Example:
            // A(Parent -1, Seq 2), B(Parent -1, Seq 1), C(Parent A) gives root.Children = [B, A],
            // then A.Children = [C]. Rows that cannot be reached from -1 are not in the result.
            var queue = new Queue<DepartmentResource>();
            queue.Enqueue(root);
            while (queue.Any())
            {
                var current = queue.Dequeue();
                current.Children = new List<DepartmentResource>(resources
                                                                    .Where(item => item.ParentId == current.Id)
                                                                    .OrderBy(e => e.Seq));
                foreach (var item in current.Children)
                {
                    queue.Enqueue(item);
                }
            }

            // Only the root is returned; the whole tree comes along through the nested Children
            // lists.
            return Ok(root);
        }

        /// <summary>
        /// 获取指定机构信息
        /// </summary>
        [HttpGet("{id}", Name = "GetDepartment")]
        public async Task<IActionResult> GetDepartment(int id)
        {
            // Loads the single department by id; no row with that id gives 404 with the NotExist
            // message.
            var entity = await _repository.GetDepartmentByIdAsync(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,
                    CoreString.Department));
            }
            var resource = _mapper.Map<DepartmentResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// 创建新机构
        /// </summary>
        /// <param name="department">机构资源</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateDepartment")]
        public async Task<IActionResult> CreateDepartment(DepartmentResource department)
        {
            // A null body gives 400 before any mapping is done.
            if (department == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // State, CreateUser and CreateDate are set on the server after mapping, so any values
            // the client sent for them are overwritten.
            var entity = _mapper.Map<DepartmentEntity>(department);
            entity.State = true;
            // Casts the authenticated principal to UserPrincipal; Profile.Id is the acting user's
            // id.
            entity.CreateUser = ((UserPrincipal)HttpContext.User).Profile.Id;
            entity.CreateDate = DateTime.Now;

            // Names need to be unique only among siblings: the same Name under a different
            // ParentId passes. The e.Id != entity.Id clause leaves the row itself out, so the same
            // check also works when updating.
            if (await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                e.Id != entity.Id && e.Name == entity.Name && e.ParentId == entity.ParentId))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,
                    CoreString.Department));

            // Codes need to be unique across all departments, whatever the parent.
            if (await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                e.Id != entity.Id && e.Code == entity.Code))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CodeConflict,
                    entity.Name));

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // The department and its audit entry are both staged before the single SaveAsync whose
            // count decides the response.
            await _repository.AddDepartment(entity);
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Department),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log); //新增日志
            // A save count of zero or less is reported as a server error through the ServerError
            // extension.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError,
                    CoreString.Department));
            }

            var dto = _mapper.Map<DepartmentResource>(entity);
            // Responds 201, with a Location that points at the GetDepartment route for the new id
            // and the mapped resource as the body.
            return CreatedAtRoute("GetDepartment", new { id = entity.Id }, dto);
        }

        /// <summary>
        /// 修改机构信息
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="resource">机构编辑用实体</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateDepartment(int id, [FromBody] DepartmentResource resource)
        {
            // Rejects a null body, or a body that fails model validation, with 400.
            if (resource == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The route id overrides any Id in the body, so the conflict checks and the update
            // target the addressed row.
            resource.Id = id;
            var entity = _mapper.Map<DepartmentEntity>(resource);

            // PUT does not move a department (PATCH does, with its checks): the stored parent is
            // kept, so FullName, DeptPath and the name check follow the parent it really has.
            entity.ParentId = (await _repository.GetEntityAsync<DepartmentEntity>(e => e.Id == id))?.ParentId;

            // 检测重名
            if (await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                e.Id != entity.Id && e.Name == entity.Name && e.ParentId == entity.ParentId))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,
                    CoreString.Department));

            // The same global code-uniqueness rule as on create.
            if (await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                e.Id != entity.Id && e.Code == entity.Code))
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CodeConflict,
                    entity.Name));

            await _repository.UpdateDepartment(entity);

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // 添加日志
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Department),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            await _repository.AddSystemLog(log);

            // If this save fails, the action returns before the structure step, so derived
            // structure data is rebuilt only once the row itself is stored.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,
                    CoreString.Department));
            }

            
            // Second step: rebuilds the structure data that depends on this department. The count
            // from the SaveAsync that follows is not read, and the action answers 204 either way.
            await _repository.UpdateDepartmentStructure(entity);
            await _repository.SaveAsync();

            return NoContent();
        }

        /// <summary>
        /// 局部更新机构信息
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="patchdoc">机构属性</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}", Name = "PatchDepartment")]
        public async Task<IActionResult> PatchDepartment(int id,
            [FromBody] JsonPatchDocument<DepartmentUpdateResource> patchdoc)
        {
            // A missing patch document gives 400.
            if (patchdoc == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The stored department is loaded first; its values are compared with the patched copy
            // to choose a branch.
            var entity = await _repository.GetDepartmentByIdAsync(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,
                    CoreString.Department));
            }

            // The patch is applied to a DepartmentUpdateResource copy, so entity keeps the stored
            // values that the branch conditions below compare against.
            var patchDepartment = _mapper.Map<DepartmentUpdateResource>(entity);

            // Changes only the copy. entity is updated later, through _mapper.Map, once a branch
            // has accepted the change.
            patchdoc.ApplyTo(patchDepartment);

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // Set by the branches that change Name or ParentId; those edits need
            // UpdateDepartmentStructure to run after the save.
            bool updateStructure = false;

            LogEntity log;

            // Exactly one branch runs, tested in order: a name change (which may carry a parent
            // change with it), a reorder under the same parent, a parent change, or nothing
            // relevant. Example: Name unchanged, ParentId 5→5, Seq 3→1 takes the second branch;
            // Name unchanged, ParentId 5→7 takes the third.
            if (patchDepartment.Name != entity.Name)
            {
                // An empty new name is refused before any other check in this branch.
                if (string.IsNullOrEmpty(patchDepartment.Name))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict,
                    CoreString.Department));
                }
                // When a rename also moves the department, the target parent must exist and must
                // not lie under this department. DeptPath is split on '/' and each segment is
                // compared with this id as a string. Example: moving 12 under a parent whose
                // DeptPath is '/-1/12/30/' finds '12' and is refused.
                if (patchDepartment.ParentId != entity.ParentId)
                {
                    var targetParent = await _repository.GetDepartmentByIdAsync(patchDepartment.ParentId);
                    if (targetParent == null)
                    {
                        return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
                    }
                    if (targetParent.DeptPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Any(s => s == entity.Id.ToString()))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.NotChangeCategoryToSubset, CoreString.Department));
                    }
                }
                // The log entry takes the old name as ObjectName and records "old => new" in
                // Description.
                log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Department),
                    Description = entity.Name + " => " + patchDepartment.Name,
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };
                await _repository.AddSystemLog(log); //新增日志

                // Copies the patched values onto entity, so the sibling name check that follows
                // sees the new Name and the new ParentId.
                _mapper.Map(patchDepartment, entity);

                if (await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                    e.Id != entity.Id && e.Name == entity.Name && e.ParentId == entity.ParentId))
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,
                        CoreString.Department));
                // Stages the rename. updateStructure asks for the derived structure data to be
                // rebuilt after the save.
                await _repository.UpdateDepartmentName(entity);

                updateStructure = true;
            }
            else if (patchDepartment.ParentId == entity.ParentId && patchDepartment.Seq != entity.Seq)
            {
                // Reorder only: Seq changes under the same parent. No structure rebuild is
                // requested for this case.
                log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Department),
                    Description = $"{entity.Seq} => {patchDepartment.Seq}",
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };
                await _repository.AddSystemLog(log); //新增日志
                _mapper.Map(patchDepartment, entity);
                // UpdateDepartmentHierarchy is used for both a reorder and a move.
                await _repository.UpdateDepartmentHierarchy(entity);
            }
            else if (patchDepartment.ParentId != entity.ParentId)
            {
                // Target parents below -1 are refused with NotBeTopDept; -1, the root, is an
                // allowed target. Example: ParentId -2 gives 409.
                if (patchDepartment.ParentId < -1)
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotBeTopDept, entity.Name));
                }


                // The target parent must exist, or the response is 404.
                var targetParent = await _repository.GetDepartmentByIdAsync(patchDepartment.ParentId);
                if (targetParent == null)
                {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
                }
                // The name check runs against the target parent's Id, because entity.ParentId
                // still holds the old parent at this point.
                if(await _repository.CheckConflictAsync<DepartmentEntity>(e =>
                                                            e.Id != entity.Id && e.Name == entity.Name && e.ParentId == targetParent.Id))
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict,
                        CoreString.Department));
                // The same descendant check as in the rename branch: a department cannot be moved
                // under itself or under any of its descendants.
                if(targetParent.DeptPath.Split(new char[]{'/'}, StringSplitOptions.RemoveEmptyEntries)
                                .Any(s => s == entity.Id.ToString()))
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NotChangeCategoryToSubset, CoreString.Department));
                }
                
                // Description records both changes. Example: parent 5→7 with Seq 3→1 is logged as
                // "5 => 7 ; 3 => 1".
                log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Department),
                    Description = $"{entity.ParentId} => {patchDepartment.ParentId} ; {entity.Seq} => {patchDepartment.Seq}",
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };
                await _repository.AddSystemLog(log); //新增日志
                _mapper.Map(patchDepartment, entity);
                await _repository.UpdateDepartmentHierarchy(entity);
                updateStructure = true;
            }
            else
            {
                // No change to Name, ParentId or Seq: the patched values are not applied, and the
                // stored data is returned without any save or log entry.
                return Ok(_mapper.Map<DepartmentResource>(entity));
            }

            // One save covers the staged log entry and the staged department change.
            if (await _repository.SaveAsync() <= 0)
            {
                entity = await _repository.GetDepartmentByIdAsync(id);
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError,
                    CoreString.Department));
            }

            
            // Runs only for renames and moves, and only after the main save has succeeded. The
            // count from the second SaveAsync is not read.
            if(updateStructure)
            {
                await _repository.UpdateDepartmentStructure(entity);
                await _repository.SaveAsync();
            }
            
            var resource = _mapper.Map<DepartmentResource>(entity);
            return Ok(resource);
        }

        /// <summary>
        /// 删除机构
        /// </summary>
        /// <param name="id">删除的机构 Id</param>
        /// <returns></returns>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteDepartment")]
        public async Task<IActionResult> DeleteDepartment(int id)
        {
            // Existence is checked first, so an unknown id gives 404 even when it is zero or
            // negative.
            var entity = await _repository.GetDepartmentByIdAsync(id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist,
                    CoreString.Department));
            }

            // Ids of zero and below, including the root -1, cannot be deleted.
            if (id <= 0)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteConflict,
                    CoreString.Department));
            }

            // 是否有下级机构
            if (await _repository.CheckConflictAsync<DepartmentEntity>(e => e.ParentId == entity.Id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DepartmentHasChildNode));
            }

            // Refused while any UserOrgEntity row still links a user to this department.
            if (await _repository.CheckConflictAsync<UserOrgEntity>(e => e.DeptId == entity.Id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DepartmentAssociatedUser));
            }

            // Refused while any PermissionEntity still references this department.
            if (await _repository.CheckConflictAsync<PermissionEntity>(e => e.DeptId == entity.Id))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DepartmentAssociatedPermission));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // 添加日志
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.Department),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };
            // The log entry and the delete are both staged before the one SaveAsync whose count
            // decides the response.
            await _repository.AddSystemLog(log);

            // DeleteDepartment is called synchronously; it returns no task to await.
            _repository.DeleteDepartment(entity);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError,
                    CoreString.Department));
            }

            return NoContent();
        }

        /// <summary>
        /// 获取机构中的用户
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="request">机构用户获取时的参数</param>
        [HttpGet("{id}/users")]
        public async Task<IActionResult> GetDepartmentUsers(int id, [FromQuery] UserPagingRequest request)
        {


            // CheckConflictAsync serves here as an existence test: false means no department has
            // this id.
            if (!await _repository.CheckConflictAsync<DepartmentEntity>(e => e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Department));
            }

            // Brief and DeptId overwrite whatever the query string supplied, so the listing is
            // always limited to this department.
            request.Brief = 1;
            request.DeptId = id;
            var pagedList = await _repository.GetUserList(request);
            var resources = _mapper.Map<IList<ShortUserResource>>(pagedList);
            // When a PermissionId is given, each user's State is reused to show whether
            // FilterUserWithPermission returned that user's id for the permission.
            if (request.PermissionId != 0)
            {
                var ids =  resources.Select(r=>r.Id);
                var newUsers = await _repository.FilterUserWithPermission(ids.ToList(), request.PermissionId);
                foreach(var r in resources)
                {
                    r.State = newUsers.Contains(r.Id);
                }
            }
            // AddXPagination writes the paging data from pagedList into the response headers.
            Response.Headers.AddXPagination(pagedList);

            // Without a PermissionId, each user is cut down to Id and Name. With one, the full
            // ShortUserResource, including State, is returned.
            var fields = request.PermissionId != 0 ? null : "Id,Name";
            return fields == null ? Ok(resources) : Ok(resources.ToDynamicEnumerable(fields));
        }
        /// <summary>
        /// 导入层级
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="requestData">导入参数</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/import")]
        public async Task<IActionResult> ImportDepartments(int id, [FromBody] DepartmentImportRequest requestData)
        {
            // A null body or failed model validation gives 400.
            if (requestData == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Loads the existing departments once; they serve both the checks below and the parent
            // lookups in BatchUpdateDepartment.
            var importDepartments = requestData.Departments;
            var originDepartments = await _repository.GetDepartmentList();

            var message = string.Empty;


            // 是否有重复名称
            if (importDepartments.Any(d =>
            {
                // message holds the name of the item being tested, so when Any stops on a match it
                // carries the conflicting name. A name counts as taken if it exists anywhere in
                // the list, whatever the parent, which is stricter than the sibling-only rule on
                // create.
                message = d.Name;
                return originDepartments.Any(e => e.Name == d.Name);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, message));
            }

            // 是否有重码
            if (importDepartments.Where(d => !string.IsNullOrWhiteSpace(d.Code)).Any(d =>
            {
                // Only non-blank codes are compared. Blank codes are replaced with a new Guid in
                // BatchUpdateDepartment.
                message = d.Name;
                return originDepartments.Any(e => e.Code == d.Code);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CodeConflict, message));
            }

            // The department named by the route id becomes the parent of every row that has no
            // ParentName.
            var defaultParent = await _repository.GetDepartmentByIdAsync(id);
            if (defaultParent == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
            }

            return await BatchUpdateDepartment(originDepartments, importDepartments, defaultParent);
        }

        /// <summary>
        /// 以Excel导入层级
        /// </summary>
        /// <param name="id">机构 Id</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importexcel")]
        public async Task<IActionResult> ImportDepartmentsFromExcel(int id)
        {
            // Only the first uploaded form file is read.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;

            var importDepartments = new List<DepartmentImportResource>();
            // All cell values are copied into importDepartments inside the block, before the
            // package is disposed.
            using (var Package = new ExcelPackage(file.OpenReadStream()))
            {
                // Only the first worksheet is imported.
                var sheet = Package.Workbook.Worksheets.FirstOrDefault();
                if (sheet == null)
                {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.EmptyFile));
                }

                // Dimension is the used cell range and is null for an empty sheet. Two columns and
                // two rows (header plus one data row) are the minimum.
                var dim = sheet.Dimension;
                if (dim == null || dim.Columns < 2 || dim.Rows < 2)
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.DimensionNotSatisfied, 2, 2));
                }

                /***
                 * Row 第一行为标题，不导入
                 * Column 从第一列开始依次导入 Name,ParentName,Code
                 * 其中 ParentName 和 Code 为可选项，ParentName为空时父级机构会设置为当前机构，Code为空时重新生成
                 *
                */
#nullable enable
                var start = dim.Start;
                // The cap is 500 data rows: end.Row - start.Row counts the rows after the header.
                // A used range of rows 1..501 passes; 1..502 is refused. The message reuses the 2,
                // 2 arguments.
                var end = dim.End;
                if (end.Row - start.Row > 500)
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.DimensionNotSatisfied, 2, 2));
                // Data starts one row below the header. Columns are read relative to
                // dim.Start.Column, so a used range that begins at column C reads Name from C and
                // ParentName from D.
                for (int i = start.Row + 1; i <= end.Row; i++)
                {
                    // Code comes from the third column only when the used range is wider than two
                    // columns; otherwise a new Guid string is used. A blank third cell stays null
                    // and gets a Guid later, in BatchUpdateDepartment.
                    var import = new DepartmentImportResource()
                    {
                        Name = sheet.Cells[i, start.Column].Value?.ToString(),
                        ParentName = sheet.Cells[i, start.Column + 1].Value?.ToString(),
                        CreateUser = user.Id,
                        Code = dim.Columns > 2 ? sheet.Cells[i, start.Column + 2].Value?.ToString() : Guid.NewGuid().ToString()
                    };
                    // Rows whose name is blank are dropped here and never reach the checks below.
                    if (!string.IsNullOrWhiteSpace(import.Name))
                    {
                        importDepartments.Add(import);
                    }
                }
            }
#nullable restore

            var message = string.Empty;

            // The existing departments are used by the name and code checks and, inside
            // BatchUpdateDepartment, for parent lookups by name and id.
            var originDepartments = await _repository.GetDepartmentList();

            //判空
            //机构名称空
            if (importDepartments.Any(d =>
            {
                message = d.Name;
                return string.IsNullOrWhiteSpace(d.Name);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict, CoreString.Department));
            }

            

            // 是否有重复名称
            var nameset = new HashSet<string>();
            // HashSet.Add returns false on the second occurrence, which catches a name repeated
            // inside the file; message then holds that name. The default string comparer is
            // ordinal and case-sensitive, so 'Sales' and 'sales' count as different.
            if (importDepartments.Any(d =>
            {
                message = d.Name;
                return !nameset.Add(d.Name);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, message));
            }
            // Names already in use anywhere in the organization are refused too.
            if (importDepartments.Any(d =>
            {
                message = d.Name;
                return originDepartments.Any(e => e.Name == d.Name);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, message));
            }

            // 是否有重码
            if (importDepartments.Where(d => !string.IsNullOrWhiteSpace(d.Code)).Any(d =>
            {
                // Only non-blank codes are checked against existing codes. A Guid generated while
                // reading cannot be blank, so it is compared as well.
                message = d.Name;
                return originDepartments.Any(e => e.Code == d.Code);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.CodeConflict, message));
            }


            // The route department must exist, because it is the parent of every row that has a
            // blank ParentName.
            var defaultParent = await _repository.GetDepartmentByIdAsync(id);
            if (defaultParent == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
            }
            
            return await BatchUpdateDepartment(originDepartments, importDepartments, defaultParent);
        }

        /// <summary>
        /// 将机构同步到外部
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="request">机构用户同步时的参数</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importldap")]
        public async Task<IActionResult> ImportDepartmentsFromLDAP(int id, [FromBody] DepartmentSyncRequest request
            , [FromServices] IConfigurationRepository configuration, [FromServices] ICurrentDbConnection connection)
        {
            // A null body or failed model validation gives 400.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The directory credentials are checked before any sync; a failure is reported as an
            // account or password conflict.
            if (!await _repository.CheckLdapAsync(request))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.AccountPasswordError));
            }

            var user = ((UserPrincipal)HttpContext.User).Profile;
            // The repository result is cast to a tuple task. Item1 becomes the response body, a
            // non-empty Item2 is an error message returned as 409, and Item3 is stored as the
            // log's ObjectName, which DownloadSyncCsv later uses as the CSV file name.
            var import = await (Task<Tuple<object, string, string>>)_repository.SyncDepartmentsFromLDAPAsync(request, user);

            if (!string.IsNullOrEmpty(import.Item2))
                return Conflict(import.Item2);

            // The directory address is saved as a setting only after the sync succeeds.
            await configuration.UpsertSettingAsync(SystemSetting.Ldap, request.Address);

            // Sets a loginLdap annotation on the current connection. The WorkWeChat and DingTalk
            // imports remove it again.
            connection.SetAnnotation("loginLdap", null);

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.SyncOrganizationLog),
                ObjectName = import.Item3
            };
            await _repository.AddSystemLog(log);
            // The count from this save is not read; the sync result is returned either way.
            await _repository.SaveAsync();

            _logger.LogInformation($"import department for ldap by {user.Id}");
            return Ok(import.Item1);
        }

        /// <summary>
        /// 将机构同步到外部
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="request">机构用户同步时的参数</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importworkwechat")]
        public async Task<IActionResult> ImportDepartmentsFromWorkWeChat(int id,
            [FromBody] DepartmentSyncRequest request
            , [FromServices] IConfigurationRepository configuration, [FromServices] ICurrentDbConnection connection)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The option object is built from the request's credentials. Its ApiHost is copied
            // onto the request before the repository sync runs.
            var setting = new WorkWeiXinOption()
            {
                CorpId = request.CorpId,
                CorpSecret = request.CorpSecret,
                AgentId = request.AgentId
            };
            request.ApiHost = setting.ApiHost;
            // A Refit client is created for each call, using the Newtonsoft serializer, and the
            // token response is read as JSON.
            var workWeChatApi = RestService.For<IWorkWeiXin>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var accessResult = await workWeChatApi.GetAccessTokenAsync(setting.CorpId, setting.CorpSecret);
            // A missing access_token property is the only failure test; no other field of the
            // response is checked.
            if (!accessResult.TryGetValue("access_token", out var token))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.GetAccessTokenFailed));
            }

            var tokenString = token.Value<string>();
            request.AccessToken = tokenString;

            var user = ((UserPrincipal)HttpContext.User).Profile;

            var import = await (Task<Tuple<object, string, string>>)_repository.SyncDepartmentsFromWorkWeChatAsync(request, user);

            if (!string.IsNullOrEmpty(import.Item2))
                return Conflict(import.Item2);

            // After a successful sync, both the option (including the credentials from the
            // request) and the token are stored as settings.
            await configuration.UpsertSettingAsync(SystemSetting.WorkWeXin, setting);
            await configuration.UpsertSettingAsync(SystemSetting.WorkWeXinToken, tokenString);

            // Replaces the connection's LDAP login annotation with this source's annotation.
            connection.SetAnnotation("loginWorkWeixin", null);
            connection.RemoveAnnotation("loginLdap");

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.SyncOrganizationLog),
                ObjectName = import.Item3
            };
            await _repository.AddSystemLog(log);
            await _repository.SaveAsync();

            _logger.LogInformation($"import department for workwechat by {user.Id}");
            return Ok(import.Item1);
        }

        /// <summary>
        /// 将机构同步到外部
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="request">机构用户同步时的参数</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importdingtalk")]
        public async Task<IActionResult> ImportDepartmentsFromDingTalk(int id, [FromBody] DepartmentSyncRequest request
                        , [FromServices] ICurrentDbConnection connection)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Builds the option from the request's AppKey and AppSecret. Its ApiHost serves for
            // the token call and is copied onto the request.
            var setting = new DingTalkOption()
            {
                AppKey = request.AppKey,
                AppSecret = request.AppSecret
            };
            request.ApiHost = setting.ApiHost;

            var dingTalkApi = RestService.For<IDingTalkApi>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            // Gets an access token before syncing. A response without access_token gives 409.
            var accessResult = await dingTalkApi.GetAccessTokenAsync(setting.AppKey, setting.AppSecret);
            if (!accessResult.TryGetValue("access_token", out var token))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.GetAccessTokenFailed));
            }

            var tokenString = token.Value<string>();
            request.AccessToken = tokenString;

            var user = ((UserPrincipal)HttpContext.User).Profile;

            // The same tuple contract as the other sync actions: body, error message, log file
            // name.
            var import = await (Task<Tuple<object, string, string>>)_repository.SyncDepartmentsFromDingTalkAsync(request, user);

            if (!string.IsNullOrEmpty(import.Item2))
                return Conflict(import.Item2);

            // Unlike the WorkWeChat import, this path stores no settings; only the connection
            // annotations change.
            connection.SetAnnotation("loginDing", null);
            connection.RemoveAnnotation("loginLdap");

            var log = new LogEntity()
            {
                Operation = _stringLocalizer.GetString(CoreString.SyncOrganizationLog),
                ObjectName = import.Item3
            };
            await _repository.AddSystemLog(log);
            await _repository.SaveAsync();

            _logger.LogInformation($"import department for dingtalk by {user.Id}");
            return Ok(import.Item1);
        }

        /// <summary>
        /// 下载同步日志
        /// </summary>
        [HttpGet("downloadsynclog")]
        public async Task<IActionResult> DownloadSyncCsv()
        {
            // Finds a log entry whose Operation equals the localized sync label that the three
            // import actions write. Its ObjectName is the CSV file name.
            var log = await _repository.GetExportLdapLogAsync(e => e.Operation == _stringLocalizer.GetString(CoreString.SyncOrganizationLog));

            // No matching log gives an empty 200, not 404.
            if (log == null)
                return Ok();
            // The path is built from the process working directory, under its log folder.
            var path = Path.Combine(Directory.GetCurrentDirectory(), "log", log.ObjectName);
            if (!System.IO.File.Exists(path))
                return NotFound();

            // The stream is handed to FileStreamResult, which disposes it once the response has
            // been written.
            var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
            stream.Seek(0, SeekOrigin.Begin);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            _logger.LogInformation($"export department log by {user.Id}");

            return new FileStreamResult(stream, FileMimeType.GetMimeTypeFromExtension(".csv"))
            {
                FileDownloadName = log.ObjectName
            };
        }

        /// <summary>
        /// Sends request.Type to one of the three preview helpers; an unrecognized Type gives an
        /// empty 200.
        /// </summary>
        [HttpGet("syncdeptlist")]
        public async Task<IActionResult> GetSyncDepartments([FromQuery] DepartmentSyncRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            switch (request.Type)
            {
                case (int)SyncDepartmentType.Ldap:
                    return await GetLdapDepartment(request);
                case (int)SyncDepartmentType.WorkWeChat:
                    return await GetWorkWeChatDepartment(request);
                case (int)SyncDepartmentType.DingTalk:
                    return await GetDingTalkDepartment(request);
                default:
                    return Ok();
            };
        }


        /// <summary>
        /// 同步获取外部层级机构
        /// </summary>
        /// <param name="request"></param>
        [NonAction]
        public async Task<IActionResult> GetLdapDepartment(DepartmentSyncRequest request)
        {
            // Repeats the caller's validation. NonAction keeps these helpers from being routed as
            // endpoints of their own.
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            if (!await _repository.CheckLdapAsync(request))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.AccountPasswordError));
            }

            // Reads the directory's departments without saving anything and returns them mapped to
            // resources.
            var entities = await _repository.GetLdapDepartments(request);
            var resources = _mapper.Map<List<DepartmentResource>>(entities);
            return Ok(resources);
        }

        /// <summary>
        /// 同步获取外部层级机构
        /// </summary>
        /// <param name="request"></param>
        [NonAction]
        public async Task<IActionResult> GetWorkWeChatDepartment([FromQuery] DepartmentSyncRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var setting = new WorkWeiXinOption()
            {
                CorpId = request.CorpId,
                CorpSecret = request.CorpSecret
            };
            request.ApiHost = setting.ApiHost;
            var workWeChatApi = RestService.For<IWorkWeiXin>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var accessResult = await workWeChatApi.GetAccessTokenAsync(setting.CorpId, setting.CorpSecret);
            // Here a missing token gives an empty 200, where the import action answers 409.
            if (!accessResult.TryGetValue("access_token", out var token))
            {
                return Ok();
            }

            var tokenString = token.Value<string>();
            request.AccessToken = tokenString;

            // A preview only: the departments are fetched with the token and mapped, and nothing
            // is stored.
            var entities = await _repository.GetWorkWeChatDepartments(request);
            var resources = _mapper.Map<List<DepartmentResource>>(entities);

            return Ok(resources);
        }

        /// <summary>
        /// 同步获取外部层级机构
        /// </summary>
        /// <param name="request"></param>
        [NonAction]
        public async Task<IActionResult> GetDingTalkDepartment([FromQuery] DepartmentSyncRequest request)
        {
            if (request == null || !ModelState.IsValid)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var setting = new DingTalkOption()
            {
                AppKey = request.AppKey,
                AppSecret = request.AppSecret
            };
            request.ApiHost = setting.ApiHost;

            var dingTalkApi = RestService.For<IDingTalkApi>(setting.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var accessResult = await dingTalkApi.GetAccessTokenAsync(setting.AppKey, setting.AppSecret);
            // As in the WorkWeChat preview, a failed token request gives an empty 200 instead of
            // an error.
            if (!accessResult.TryGetValue("access_token", out var token))
            {
                return Ok();
            }

            var tokenString = token.Value<string>();
            request.AccessToken = tokenString;

            // Fetches the departments with the token and returns them mapped, without saving.
            var entities = await _repository.GetDingTalkDepartments(request);
            var resources = _mapper.Map<List<DepartmentResource>>(entities);

            return Ok(resources);
        }


        #region Private methods

        /// <summary>
        /// 批量修改时
        /// </summary>
        [NonAction]
        private async Task<IActionResult> BatchUpdateDepartment(
            IList<DepartmentEntity> origin,
            IList<DepartmentImportResource> import,
            DepartmentEntity defaultParent)
        {
            // The acting user's id is stamped on every imported row as CreateUser.
            var userId = ((UserPrincipal)HttpContext.User).Profile.Id;
            foreach (var d in import)
            {
                // Each row's parent is resolved: a blank ParentName gives the route department;
                // otherwise the first existing department with that name, or 0 when none matches.
                // 0 marks rows whose parent must be found among the imported rows. Example:
                // ParentName 'Sales' exists with Id 8 gives 8; 'NewTeam', present only in the
                // file, gives 0.
                if (string.IsNullOrWhiteSpace(d.ParentName))
                {
                    d.ParentId = defaultParent.Id;
                }
                else
                {
                    // The first existing department with that name wins. Names are unique only
                    // among siblings, so several may match.
                    var parent = origin.FirstOrDefault(e => e.Name == d.ParentName);
                    d.ParentId = parent?.Id ?? 0;
                }

                // Rows without a code get a new Guid string.
                if (string.IsNullOrWhiteSpace(d.Code))
                {
                    d.Code = Guid.NewGuid().ToString();
                }

                d.State = true;
                d.CreateUser = userId;
            }

            // Mapping happens after the fix-ups, so the entities carry ParentId, Code, State and
            // CreateUser. addEntitys keeps the order of import, which the index-based lookup below
            // relies on.
            IList<DepartmentEntity> addEntitys = _mapper.Map<IList<DepartmentEntity>>(import);

            // Follows parent links from department through the dictionary; coming back to
            // department means the imported rows form a cycle. The walk ends at a department that
            // has no entry, such as an existing parent or defaultParent. Example: A→B and B→A,
            // starting at A, visits B and then A, and returns true.
            Func<Dictionary<DepartmentEntity, DepartmentEntity>, DepartmentEntity, bool> checkConflictLevel =
                (dictionary, department) =>
                {
                    DepartmentEntity parent;
                    dictionary.TryGetValue(department, out parent);

                    while (parent != null)
                    {
                        if (parent == department)
                            return true;

                        dictionary.TryGetValue(parent, out parent);
                    }
                    return false;
                };
            // parentdict maps each new entity to its parent entity, which may be an existing
            // department or another new entity. AddDepartment receives it together with the list.
            var parentdict = new Dictionary<DepartmentEntity, DepartmentEntity>();
            for (var i = 0; i < addEntitys.Count; i++)
            {
                var item = addEntitys.ElementAt(i);
                // Tested first, so a row whose parent resolved to the route department is linked
                // to defaultParent itself.
                if (item.ParentId == defaultParent.Id)
                {
                    parentdict.Add(item, defaultParent);
                }
                else if (item.ParentId != 0)
                {
                    // The parent is an existing department found by id; origin is the list the
                    // ParentId was taken from above.
                    var parent = origin.FirstOrDefault(e => e.Id == item.ParentId);
                    parentdict.Add(item, parent);
                }
                else
                {
                    // ParentId 0: ParentName names another imported row. The same index i reads
                    // import's ParentName because mapping kept the order. If no imported row has
                    // that name, the import stops with a NotExist conflict before anything is
                    // staged.
                    var parentName = import.ElementAt(i).ParentName;
                    var parent = addEntitys.FirstOrDefault(e => e.Name == parentName);
                    if (parent == null)
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Department));
                    }
                    parentdict.Add(item, parent);

                    // Tested right after each link to an imported parent is added, so a cycle is
                    // caught when its closing link is added.
                    if(checkConflictLevel(parentdict, item))
                    {
                        return Conflict($"[{item.Name}]是自身的间接上级");
                    }
                }
            }

            // The new entities and their parent links go to the repository in one call.
            await _repository.AddDepartment(addEntitys, parentdict);

            var user = ((UserPrincipal)HttpContext.User).Profile;
            // 添加日志
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectImport, CoreString.Department),
                ObjectName = string.Join(',', addEntitys.Select(e => e.Name)) ?? ""
            };
            // The import log entry lists every imported name, comma-separated, and is staged
            // before the save.
            await _repository.AddSystemLog(log);

            // A save count of zero or less is reported as an import server error.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.ImportServerError,
                    CoreString.Department));
            }

            return NoContent();
        }

        /// <summary>
        /// Builds an empty workbook whose first row holds the three headers that
        /// ImportDepartmentsFromExcel reads, in its column order: name, parent name, code.
        /// </summary>
        [HttpGet("importtemplate")]
        public IActionResult GetExcelImportTemplate()
        {
            using (var Package = new ExcelPackage())
            {
                var sheet = Package.Workbook.Worksheets.Add("Sheet1");
                sheet.Cells[1, 1].Value = "部门名称";
                sheet.Cells[1, 2].Value = "上级部门名称";
                sheet.Cells[1, 3].Value = "部门编号";
                // Dimension is non-null here because the header cells were just written.
                // AutoFitColumns sizes the three columns to their headers.
                sheet.Cells[sheet.Dimension.Address].AutoFitColumns();
                // The MemoryStream sits outside the using block so it stays open for the File
                // result, which disposes it after sending; the package itself is disposed on
                // return.
                var stream = new MemoryStream();
                Package.SaveAs(stream);
                stream.Seek(0, SeekOrigin.Begin);
                return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Import.xlsx");
            }
        }

        /// <summary>
        /// 导入用户
        /// </summary>
        /// <param name="id">机构 Id</param>
        /// <param name="request">导入参数</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importuser")]
        public async Task<IActionResult> ImportUsers(int id, [FromBody] UserImportRequest request, [FromServices] IPasswordHasher passwordHasher)
        {
            // The users come from the body. All existing users are loaded so that BatchUpdateUser
            // can refuse login names that are already taken.
            var importUsers = request.Users;
            var originUsers = await _repository.GetUser();

            // The route department is picked from the full list that GetDepartment returns.
            var defaultParent = (await _repository.GetDepartment()).FirstOrDefault(e => e.Id == id);
            if (defaultParent == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
            }

            // Validation, department and role resolution, hashing and saving all happen in
            // BatchUpdateUser.
            return await BatchUpdateUser(originUsers, importUsers, defaultParent, passwordHasher);
        }

        /// <summary>
        /// 以Excel导入用户
        /// </summary>
        /// <param name="id">机构 Id</param>
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/importuserexcel")]
        public async Task<IActionResult> ImportUsersFromExcel(int id, [FromServices] IPasswordHasher passwordHasher)
        {
            // Only the first uploaded form file is read.
            var file = Request.Form.Files.FirstOrDefault();
            if (file == null)
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            }

            var importUsers = new List<UserImportResource>();
            using (var Package = new ExcelPackage(file.OpenReadStream()))
            {
                var sheet = Package.Workbook.Worksheets.FirstOrDefault();
                if (sheet == null)
                {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.EmptyFile));
                }

                var dim = sheet.Dimension;
                // At least three columns and two rows are required. The message still passes 2, 2.
                if (dim == null || dim.Columns < 3 || dim.Rows < 2)
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.DimensionNotSatisfied, 2, 2));
                }

                /***
                 * Row 第一行为标题，不导入
                 * Column 从第二列开始依次导入 DeptName,Name,LoginName,Password,Mobile,Email,RoleName
                 *
                */
                var start = dim.Start;
                // The same 500-data-row cap as the department import.
                var end = dim.End;
                if (end.Row - start.Row > 500)
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.DimensionNotSatisfied, 2, 2));
#nullable enable
                // Per row, starting at the first used column: DeptId, DeptName, Name, LoginName,
                // Password, Mobile, Email, RoleName. Columns past the used range read as null.
                for (int i = start.Row + 1; i <= end.Row; i++)
                {
                    // A cell that does not parse leaves deptId at 0. Unless some department has Id
                    // 0, BatchUpdateUser then falls back to DeptName.
                    int.TryParse(sheet.Cells[i, start.Column].Value?.ToString(), out var deptId);

                    var import = new UserImportResource()
                    {
                        DeptId = deptId,

                        DeptName = sheet.Cells[i, start.Column + 1].Value?.ToString(),
                        Name = sheet.Cells[i, start.Column + 2].Value?.ToString(),
                        LoginName = sheet.Cells[i, start.Column + 3].Value?.ToString(),
                        Password = sheet.Cells[i, start.Column + 4].Value?.ToString(),
                        Mobile = sheet.Cells[i, start.Column + 5].Value?.ToString(),
                        Email = sheet.Cells[i, start.Column + 6].Value?.ToString(),
                        RoleName = sheet.Cells[i, start.Column + 7].Value?.ToString()
                    };

                    //防止导入无用空数据
                    //Name(用户名称)不能为空,LoginName(登录名)不能为空
                    if (!string.IsNullOrWhiteSpace(import.Name) && !string.IsNullOrWhiteSpace(import.LoginName))
                    {
                        // Only rows that have both a user name and a login name are kept.
                        importUsers.Add(import);
                    }
                }
            }
#nullable restore

            // The existing users are passed on so BatchUpdateUser can check login names against
            // them.
            var originUsers = await _repository.GetUser();

            var message = string.Empty;
            //判空
            //用户名称空
            if (importUsers.Any(d =>
            {
                message = d.Name;
                return string.IsNullOrWhiteSpace(d.Name);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict, CoreString.UserName));
            }

            //登录名空
            if (importUsers.Any(d =>
            {
                message = d.LoginName;
                return string.IsNullOrWhiteSpace(d.LoginName);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.EmptyConflict, CoreString.UserName));
            }

            // 是否有重复名称
            var loginNameSet = new HashSet<string>();
            // A login name repeated inside the file is refused; the comparison is case-sensitive.
            if (importUsers.Any(d =>
            {
                message = d.LoginName;
                return !loginNameSet.Add(d.LoginName);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, message));
            }

            // The route department is the fallback for rows whose department matches neither by id
            // nor by name.
            var defaultParent = (await _repository.GetDepartment()).FirstOrDefault(e => e.Id == id);
            if (defaultParent == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.DefaultNotExist, CoreString.Department));
            }

            return await BatchUpdateUser(originUsers, importUsers, defaultParent, passwordHasher);
        }
        [NonAction]
        private async Task<IActionResult> BatchUpdateUser(
            IList<UserEntity> origin,
            IList<UserImportResource> import,
            DepartmentEntity defaultParent, IPasswordHasher passwordhasher)
        {
            // 是否有重复名称
            var message = string.Empty;
            // Login names already used by existing users are refused; message holds the first one
            // that clashes.
            if (import.Any(d =>
            {
                message = d.LoginName;
                return origin.Any(e => e.LoginName == d.LoginName);
            }))
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameExist, message));
            }

            // All departments are loaded once, for resolving each user's department by id or by
            // name.
            var origindepartment = await _repository.GetDepartment();

            //角色
            var roles = await _roleRepository.GetRoles();

            var importUsers = _mapper.Map<IList<UserEntity>>(import);
            foreach (var item in importUsers)
            {
                // Each user's department is resolved by DeptId, then by DeptName, then falls back
                // to the route department. Example: DeptId 0 with DeptName 'Finance', which is Id
                // 14, gives DeptId 14, 'Finance'; if both fail, defaultParent is used.
                var parent = origindepartment.FirstOrDefault(e => e.Id == item.DeptId)
                             ?? origindepartment.FirstOrDefault(e => e.Name == item.DeptName)
                             ?? defaultParent;
                item.DeptId = parent.Id;
                item.DeptName = parent.Name;
                // Passwords are hashed here; a missing password is hashed as an empty string.
                item.Password = passwordhasher.HashPassword(item.Password ?? string.Empty);
                item.CreateUser = ((UserPrincipal)HttpContext.User).Profile.Id;
                item.State = true;
                // Null Email and Mobile become empty strings.
                item.Email ??= string.Empty;
                item.Mobile ??= string.Empty;

                //处理角色
                item.Roles = new List<RoleEntity>();
                // RoleName is a comma-separated list. Each name maps to the existing role with
                // exactly that name, or else to a new RoleEntity with Id 0 that carries the name.
                // Example: 'Admin,Auditor' with only Admin existing gives [Admin role, {Id 0,
                // 'Auditor'}].
                if (!string.IsNullOrEmpty(item.RoleName))
                {
                    var roleNames = item.RoleName.Split(',', StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < roleNames.Length; i++)
                    {
                        var roleName = roleNames[i];

                        // RemoveEmptyEntries has already dropped empty pieces, so only
                        // whitespace-only names such as ' ' reach the first branch, which adds a
                        // role with Id 0 and an empty name.
                        var role = string.IsNullOrWhiteSpace(roleName)
                                               ? new RoleEntity { Id = 0, Name = "" }
                                               : roles.FirstOrDefault(e => e.Name == roleName)
                                                    ?? new RoleEntity { Id = 0, Name = roleName };
                        item.Roles.Add(role);
                    }
                }
            }

            // The prepared users, with their departments, hashed passwords and roles, go to
            // ImportUser in one call.
            await _repository.ImportUser(importUsers);
            var user = ((UserPrincipal)HttpContext.User).Profile;
            // 添加日志
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectImport, CoreString.User),
                ObjectName = string.Join(',', importUsers.Select(e => e.Name)) ?? ""
            };
            // The log entry lists every imported user name, comma-separated.
            await _repository.AddSystemLog(log);

            // A save count of zero or less becomes a 500; otherwise the response is 204.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.ImportServerError, CoreString.User));
            }

            return NoContent();
        }
        #endregion
    }
}
