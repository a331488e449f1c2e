/*
 * Serves the authenticated REST API under api/v1/users. It covers user administration,
 * self-service profile changes, per-user listings of templates, workflows and strategies, and
 * anonymous self-registration with email activation. Write actions mostly follow one path:
 * validate the input, load or map a UserEntity, stage changes and a LogEntity through the shared
 * IUserRepository, then commit with a single SaveAsync, where a count of zero or less becomes a
 * 500 response. Most self-service actions compare the route id with the Profile of the
 * UserPrincipal on HttpContext.User. The tree endpoints attach leaf items to category nodes with
 * one breadth-first pass. Registration spans RegisterUser, SendEmailAsync and RegisterActivation,
 * linked by a five-minute activation credential.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.JsonPatch.Operations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using EPP = OfficeOpenXml;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Request;
using Renvevio.Resources;
using Renvevio.Logging;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Caching.Distributed;
using WebApplication.Models;
using WebApplication.Filters;
using WebApplication.Extensions;
using System.Security.Claims;
using WebApplication.Properties;
using System.Threading;
using System.Data.Common;
using Quartz;
using WebApplication.Services;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Bearer authentication applies to every action unless the action opts out with
    /// AllowAnonymous, as RegisterUser and RegisterActivation do. KnownExceptionFilterAttribute
    /// wraps every action, so exceptions thrown inside an action pass through that filter before
    /// the framework handles them.
    /// </summary>
    [Route("api/v1/users")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [TypeFilter(typeof(KnownExceptionFilterAttribute), IsReusable = true)]
    public class UserController : Controller
    {
        /// <summary>
        /// Used for informational messages about tree leaves that found no category, and for errors
        /// in the registration and activation flow.
        /// </summary>
        private readonly ILogger        _logger;
        private readonly IMapper        _mapper;
        private readonly IStringLocalizer _stringLocalizer;
        /// <summary>
        /// Acts as the unit of work for nearly every action. Entities and log rows are staged on it
        /// and then committed together by one SaveAsync call, whose returned count decides between
        /// success and ServerError.
        /// </summary>
        private readonly IUserRepository _repository;

        public UserController(
            ILogger<UserController> logger,
            IUserRepository repository,
            IStringLocalizer stringLocalizer,
            IMapper mapper)
        {
            _logger = logger;
            _mapper = mapper;
            _stringLocalizer = stringLocalizer;
            _repository = repository;
        }

        //
        // GET: /users?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet]
        public async Task<IActionResult> Index([FromQuery] UserPagingRequest request)
        {
            // A null request or failed model validation returns 400 with the localized
            // parameter-error text before any query runs.
            if (request == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // When Fields is non-empty, the mapped list goes through ToDynamicEnumerable, which
            // shapes each item to the requested comma-separated members. The same convention
            // appears in GetUserQuickTemplate as "id,name,type".
            var fields = request.Fields;

            var users = await _repository.GetUserList(request);
            // Pagination metadata is written to the response headers from the paged result. The
            // body carries only the mapped items.
            Response.Headers.AddXPagination(users);

            // Any Brief value other than ReadMode.Full yields ShortUserResource items. Only Full
            // returns the complete UserResource mapping.
            if (request.Brief != ReadMode.Full)
            {
                var shortUsers = _mapper.Map<IList<ShortUserResource>>(users);
                return string.IsNullOrEmpty(fields) ? Ok(shortUsers) : Ok(shortUsers.ToDynamicEnumerable(fields));
            }

            var returnUsers = _mapper.Map<IList<UserResource>>(users);
            return string.IsNullOrEmpty(fields) ? Ok(returnUsers) : Ok(returnUsers.ToDynamicEnumerable(fields));
        }

        //
        // GET: /users/5?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}", Name = "GetUser")]
        public async Task<IActionResult> GetUser(int id = 0)
        {
            // An id of 0 is taken as the caller's own record, and the id comes from the
            // authenticated profile. The cast assumes the principal is a UserPrincipal.
            if (id == 0)
            {
                var user = HttpContext.User as UserPrincipal;
                id = user.Profile.Id;
            }

            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == id);

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var resource = _mapper.Map<UserResource>(entity);
            // Permissions and department are separate repository calls layered onto the mapped
            // resource after the base entity is found. A missing user returns 404 before either
            // call runs.
            var permissions = await _repository.GetUserPermissions(entity.Id);
            resource.Permissions = permissions.ToArray();

            var department = await _repository.GetUserDepartment(entity.Id);

            if (department != null)
            {
                resource.DeptId = department.Id;
                resource.DeptName = department.Name;
                // DeptPath is split on '/' with empty parts dropped, then each part is parsed as
                // an int. For example, "/1/5/12/" gives [1, 5, 12]. A non-numeric segment would
                // make int.Parse throw FormatException.
                resource.DeptPath = department.DeptPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                            .Select(int.Parse).ToArray();
            }

            // The password field is blanked after mapping, so the stored hash is not serialized in
            // the response.
            resource.Password = string.Empty;

            return Ok(resource);
        }

        //
        // POST: /users?

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPost(Name = "CreateUser")]
        public async Task<IActionResult> CreateUser(
            [FromBody] UserAddResource user,
            [FromServices] IPasswordHasher passwordHasher,
            [FromServices] IOrganizationRepository organizationRepository)
        {
            if (user == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = _mapper.Map<UserEntity>(user);
            entity.Id = 0;
            entity.Avatar = string.Empty;
            entity.Email = entity.Email?.Trim().ToLower();
            // A missing password is hashed as an empty string rather than being stored as null.
            entity.Password = passwordHasher.HashPassword(entity.Password ?? string.Empty);
            entity.CreateUser = (HttpContext.User as UserPrincipal).Profile.Id;
            entity.CreateDate = DateTime.Now;

            // With Id already set to 0, the e.Id != entity.Id term excludes nothing in practice,
            // so any existing user with the same LoginName causes a 409.
            var hasConflict = await _repository.CheckConflictAsync<UserEntity>(e => e.Id != entity.Id && e.LoginName == entity.LoginName);
            if (hasConflict)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.User));
            }

            // Here CheckConflictAsync acts as an existence test on the organization repository. A
            // false result means no department has the requested DeptId, and the request gets a
            // 409 with the not-exist message.
            var deptExists = await organizationRepository.CheckConflictAsync<DepartmentEntity>(e => e.Id == entity.DeptId);
            if(!deptExists) return Conflict(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Department));

            // The new user and its log row are only staged here. Both reach the database through
            // the one SaveAsync below, so a failed save leaves neither.
            await _repository.AddUser(entity);

            var profile = (HttpContext.User as UserPrincipal).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.User),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };

            await _repository.AddSystemLog(log);

            // SaveAsync returning zero or less is treated as failure and reported through the
            // ServerError extension.
            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.User));
            }

            var resource = _mapper.Map<UserResource>(entity);
            // The Location header points at the named GetUser route with the id the entity carries
            // after the save.
            return CreatedAtRoute("GetUser", new { id = entity.Id }, resource);
        }

        //
        // PUT: /users/5?

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPut("{id}", Name = "UpdateUser")]
        public async Task<IActionResult> UpdateUser(
            int id,
            [FromBody] UserResource user,
            [FromServices] IPasswordHasher passwordHasher,
            [FromServices] IUserContextAccessor userContextAccessor)
        {
            if (user == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The route id overwrites whatever id the body carries, so the update targets only the
            // record named in the URL.
            user.Id = id;
            var entity = _mapper.Map<UserEntity>(user);

            // A non-empty password is hashed. An empty or missing one is set to null instead of
            // being hashed, which sets it apart from CreateUser, where a missing password becomes
            // the hash of an empty string.
            if (!string.IsNullOrEmpty(entity.Password))
            {
                entity.Password = passwordHasher.HashPassword(entity.Password);
            }
            else
            {
                entity.Password = null;
            }

            // CreateUser is filled from IUserContextAccessor rather than from the UserPrincipal
            // that the other actions read.
            entity.CreateUser = userContextAccessor.UserContext.Id;

            var hasConflict = await _repository.CheckConflictAsync<UserEntity>(e => e.Id != entity.Id && e.LoginName == entity.LoginName);
            if (hasConflict)
            {
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.User));
            }

            // The query is true when the stored row for this id has an Email different from the
            // incoming one. In that case the user's separate EmailEntity, loaded with only its Id
            // projected, is staged for removal with the rest of the update.
            var emailChanged = await _repository.CheckConflictAsync<UserEntity>(e => e.Id == id && e.Email != entity.Email);
            if(emailChanged){
                var email = await _repository.GetEntityAsync<EmailEntity>(e => e.Owner == id, e => new EmailEntity{ Id = e.Id });
                if(email != null) _repository.Remove(email);
            }

            // Department-permission cleanup is staged before the user update, and both are
            // committed with the log by the single SaveAsync.
            await _repository.TryRemoveUserDepartmentPermission(entity);
            await _repository.UpdateUser(entity);

            var profile = userContextAccessor.UserContext;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.User),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };

            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.User));
            }

            return NoContent();
        }

        //
        // PATCH: /users/5?

        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}", Name = "PatchUpdateUser")]
        public async Task<IActionResult> PatchUpdateUser(int id, [FromBody] JsonPatchDocument<UserUpdateResource> patchdoc)
        {
            if (patchdoc == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == id);
            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var resource = _mapper.Map<UserUpdateResource>(entity);
            // Every operation except a replace on exactly "/State" is removed, with a
            // case-sensitive path match. For example, a document with replace /State and replace
            // /Name keeps only the first. A document left empty falls to the 400 branch.
            patchdoc.Operations.RemoveAll(e => e.OperationType != OperationType.Replace || e.path != "/State");

            if (patchdoc.Operations.Any())
            {
                // The patch is applied to a resource mapped from the stored entity and then mapped
                // back. PatchUser marks only State as modified, so only that column is written.
                patchdoc.ApplyTo(resource);

                _mapper.Map(resource, entity);

                await _repository.PatchUser(entity, e =>
                {
                    e.Property(u => u.State).IsModified = true;
                });

                var profile = (HttpContext.User as UserPrincipal).Profile;
                var log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.User),
                    Description = $"state change to {entity.State}",
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };

                await _repository.AddSystemLog(log);

                if (await _repository.SaveAsync() <= 0)
                {
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.User));
                }

                return NoContent();
            }
            else
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
        }

        //
        // PATCH: /users/5/password

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}/password")]
        public async Task<IActionResult> UpdateMyPassword(
            int id,
            [FromBody] JsonPatchDocument<UserUpdateResource> patchdoc,
            [FromServices] IPasswordHasher passwordHasher,
            [FromServices] IPasswordValidator passwordValidator,
            [FromServices] ICurrentDbConnection connection)
        {
            if (patchdoc == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var connectedUser = HttpContext.User as UserPrincipal;
            // Only the caller may change their own password. Any other id yields null without a
            // query and therefore the same 404 as a missing user.
            var entity = connectedUser.Profile.Id == id
                ? await _repository.GetEntityAsync<UserEntity>(e => e.Id == id)
                : null;

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var passwordPatchItem = patchdoc.Operations.FirstOrDefault(e => e.OperationType == OperationType.Replace && e.path == "/Password");
            var connectedProfile = connectedUser.Profile;
            if (passwordPatchItem != null && passwordPatchItem.OperationType == OperationType.Replace)
            {
                // The old password is read from the operation's "from" member and the new one from
                // "value". For example,
                // {"op":"replace","path":"/Password","from":"old","value":"new"} gives oldPassword
                // "old" and newPassword "new".
                var oldPassword = passwordPatchItem.from.ToString();
                var newPassword = ((object)passwordPatchItem.value).ToString();
                //重置失败计数
                entity.AccessFailedCount = 0;
                // These two fields change on the tracked entity here, but they are written only if
                // PatchUser and SaveAsync are reached further down.
                entity.PasswordLastChanged = DateTime.UtcNow;

                // Validation errors are returned as the 409 body before the old password is
                // checked.
                var errs = await passwordValidator.ValidateAsync(entity, newPassword);
                if (errs.Any())
                {
                    return Conflict(errs);
                }

                // When no password is stored, the old-password check is skipped. Otherwise the
                // first character of the stored value picks the verifier: a non-alphanumeric start
                // uses the two-argument VerifyHashedPassword, and a letter or digit uses the
                // overload that also takes LoginName.
                if (!string.IsNullOrEmpty(entity.Password))
                {
                    if ((!Char.IsLetterOrDigit(entity.Password[0]) && !passwordHasher.VerifyHashedPassword(entity.Password, oldPassword)) ||
                        (Char.IsLetterOrDigit(entity.Password[0]) && !passwordHasher.VerifyHashedPassword(entity.Password, entity.LoginName, oldPassword)))
                    {
                        return Conflict(_stringLocalizer.GetString(LoggingEvents.OldPasswordNotMatchUser));
                    }
                }

                // The new hash is computed once and reused for both the history row and the user's
                // Password column.
                var newHashPassword = passwordHasher.HashPassword(newPassword);
                //密码历史记录
                var strategy = connection["account.security"] as Renvevio.Options.AccountStrategy;
                if (strategy?.Active == true && strategy.Password.MinimumNonRepeations > 0)
                {
                    // Take N with N = MinimumNonRepeations. The N newest "lastpassword" rows are
                    // checked against the new password. The removal then skips the N-1 newest and
                    // deletes the rest before one new row is added. With N = 3 and five rows, rows
                    // 4 and 5 are checked, rows 3 to 5 are removed, and three rows remain.
                    var historys = await _repository.GetEntityListAsync<UserAttributeEntity>(e => e.UserId == id && e.Name == "lastpassword", null, false);
                    foreach (var history in historys.OrderByDescending(e => e.Id).Take(strategy.Password.MinimumNonRepeations))
                    {
                        if (passwordHasher.VerifyHashedPassword(history.Value, newPassword))
                        {
                            return Conflict(_stringLocalizer.GetString(LoggingEvents.InvalidPasswordRepeation));
                        }
                    }
                    //clear older records
                    _repository.RemoveRange(historys.OrderByDescending(e => e.Id).Skip(strategy.Password.MinimumNonRepeations - 1).Cast<object>());
                    //add new record
                    var historyEntity = new UserAttributeEntity { UserId = id, Name = "lastpassword", Value = newHashPassword };
                    await _repository.AddUserAttribute(historyEntity);
                }
                entity.Password = newHashPassword;

                // Only Password, AccessFailedCount and PasswordLastChanged are marked modified, so
                // other columns of the loaded entity are not written.
                await _repository.PatchUser(entity, e =>
                {
                    e.Property(u => u.Password).IsModified = true;
                    e.Property(u => u.AccessFailedCount).IsModified = true;
                    e.Property(u => u.PasswordLastChanged).IsModified = true;
                });

                var log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.User),
                    Description = $"password changed",
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };

                await _repository.AddSystemLog(log);

                if (await _repository.SaveAsync() <= 0)
                {
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.User));
                }

                return NoContent();
            }
            else
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
        }

        //
        // PATCH: /users/5/name

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPatch("{id}/name")]
        public async Task<IActionResult> UpdateMyNickName(int id, [FromBody] JsonPatchDocument<UserUpdateResource> patchdoc)
        {
            if (patchdoc == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var connectedUser = HttpContext.User as UserPrincipal;
            // The same self-only rule as the password endpoint applies: another user's id is
            // answered with 404 without querying.
            var entity = connectedUser.Profile.Id == id
                ? await _repository.GetEntityAsync<UserEntity>(e => e.Id == id)
                : null;

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var nameItem = patchdoc.Operations.FirstOrDefault(e => e.OperationType == OperationType.Replace && e.path == "/Name");
            if (nameItem != null && nameItem.OperationType == OperationType.Replace)
            {
                // The new name is trimmed before comparison. A name equal to the current one
                // returns 204 without a conflict check or save.
                var newName = ((object)nameItem.value).ToString().Trim();
                if (newName == entity.Name)
                {
                    return NoContent();
                }

                // Uniqueness is checked on the display Name among other users, not on LoginName as
                // in CreateUser and UpdateUser.
                var conflicted = await _repository.CheckConflictAsync<UserEntity>(e => e.Id != id && e.Name == newName);
                if (conflicted)
                {
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.User));
                }

                entity.Name = newName;

                // Only the Name property is marked modified, and the log description carries the
                // new name.
                await _repository.PatchUser(entity, e =>
                {
                    e.Property(u => u.Name).IsModified = true;
                });

                var log = new LogEntity
                {
                    Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.User),
                    Description = $"name changed " + entity.Name,
                    ObjectId = entity.Id,
                    ObjectName = entity.Name
                };

                await _repository.AddSystemLog(log);

                if (await _repository.SaveAsync() <= 0)
                {
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.User));
                }

                return NoContent();
            }
            else
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
        }

        //
        // DELETE: /users/5?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete("{id}", Name = "DeleteUser")]
        public async Task<IActionResult> DeleteUser(int id)
        {
            // A missing user gives 404 before the administrator check runs.
            var entity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == id);

            if (entity == null)
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            // 不能删除管理员
            if (await _repository.CheckAdministratorPermissionAsync(entity.Id))
            {
                // Users the repository reports as holding administrator permission are refused
                // with 409 and nothing is staged.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteConflict, CoreString.User));
            }

            var profile = (HttpContext.User as UserPrincipal).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.User),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };

            // The log row is staged before the deletion, and both are committed or lost together
            // by SaveAsync.
            await _repository.AddSystemLog(log);
            await _repository.DeleteUser(entity);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.User));
            }

            return NoContent();
        }

        //
        // DELETE: /users

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpDelete(Name = "DeleteUsers")]
        public async Task<IActionResult> DeleteUsers([FromBody] int[] list)
        {
            if (list == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // An empty id array returns 204 immediately, without a log row or a save.
            if (!list.Any()) return NoContent();

            // 不能删除管理员
            if (await _repository.CheckAdministratorPermissionAsync(list))
            {
                // The administrator check covers the whole array, and a single administrator among
                // the ids blocks the entire batch.
                return Conflict(_stringLocalizer.GetString(LoggingEvents.DeleteConflict, CoreString.User));
            }

            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The deleted ids are recorded as the log's ObjectName, joined by commas. For example,
            // [3, 7, 9] becomes "3,7,9".
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectDelete, CoreString.User),
                ObjectName = string.Join(',', list) ?? ""
            };

            await _repository.AddSystemLog(log);
            await _repository.DeleteUserList(list);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.DeleteServerError, CoreString.User));
            }

            return NoContent();
        }

        //
        // BATCH UPDATE /users

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [TypeFilter(typeof(DesignerFilterAttribute), IsReusable = true)]
        [HttpPatch("batch", Name = "BatchUpdateUser")]
        public async Task<IActionResult> BatchUpdateUser([FromBody] UserBatchUpdateResource batchUpdate)
        {
            if (batchUpdate == null || (!ModelState.IsValid))
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            int authUserId = (HttpContext.User as UserPrincipal).Profile.Id;

            // The acting user's id is passed along with the target user ids and permission ids, so
            // the repository can attribute the grants.
            await _repository.AddPermissionToUsers(batchUpdate.Users, batchUpdate.Permissions, authUserId);

            var profile = (HttpContext.User as UserPrincipal).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Permission),
                Description = $"user ids:{string.Join(',', batchUpdate.Users)};permission:{string.Join(',', batchUpdate.Permissions)}"
            };

            await _repository.AddSystemLog(log);

            // A save that writes no rows returns 204. A successful save returns 200 with an empty
            // body, unlike the other write actions, which answer a failed save with a server
            // error.
            if (await _repository.SaveAsync() <= 0)
            {
                return NoContent();
            }

            return Ok();
        }

        // GET /users/importtemplate
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("importtemplate")]
        public IActionResult GetExcelImportTemplate() {
            // Builds an in-memory workbook with one sheet whose row 1 holds eight column headers
            // for department, user, login, password, phone, email and role data.
            using (var excelPackage = new EPP.ExcelPackage())
            {
                EPP.ExcelWorksheet worksheet = excelPackage.Workbook.Worksheets.Add("Sheet1");

                worksheet.Cells[1, 1].Value = "部门编号";
                worksheet.Cells[1, 2].Value = "部门名称";
                worksheet.Cells[1, 3].Value = "用户姓名";
                worksheet.Cells[1, 4].Value = "登录名";
                worksheet.Cells[1, 5].Value = "登录密码";
                worksheet.Cells[1, 6].Value = "移动电话";
                worksheet.Cells[1, 7].Value = "邮件地址";
                worksheet.Cells[1, 8].Value = "角色名称";

                // Dimension covers the filled cells, here A1:H1, so AutoFitColumns sizes just
                // those eight columns.
                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
                // The MemoryStream is outside any using block because the File result reads it
                // after the action returns. It is rewound to position 0 so the download starts at
                // the first byte.
                var stream = new MemoryStream();
                excelPackage.SaveAs(stream);
                stream.Seek(0, SeekOrigin.Begin);
                return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Import.xlsx");
            };
        } 

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/avatar", Name = "GetUserAvatar")]
        [Obsolete]
        public async Task<IActionResult> GetUserAvatar(int id)
        {
            // Only negative ids are rejected. An id of 0 still reaches the photo lookup.
            if (id < 0)
            {
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            var photoEntity = await _repository.GetUserPhotoById(id);
            if (photoEntity == null)
            {
                // Without a stored photo, the avatar text from the project's resource file is
                // returned.
                return Ok(Resources.avatar);
            }

            var resource = _mapper.Map<SmallFileResource>(photoEntity);
            var returnVal = Convert.ToBase64String(resource.Files);

            // The image bytes are returned as text in the form "data: {FileType}; base64,{data}",
            // with the spaces exactly as written in the format string.
            return Ok($"data: {resource.FileType}; base64,{returnVal}");
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/avatar", Name = "UpdateUserAvatar")]
        public async Task<IActionResult> UpdateUserAvatar(int id)
        {
            var user = HttpContext.User as UserPrincipal;
            // The caller may change only their own avatar unless HttpContext.IsDesigner() is true.
            // Other callers get a bodiless 400.
            if(id != user.Profile.Id && !HttpContext.IsDesigner()){
                return BadRequest();
            }

            // A request without an uploaded file returns 200 and changes nothing.
            var file = Request?.Form.Files.FirstOrDefault();
            if (file == null) return Ok();

            // The whole upload is read into a buffer sized by the stream length before the size
            // limit is checked.
            var stream = file.OpenReadStream();
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Close();

            // The limit is 1 * 1024 * 1024 = 1,048,576 bytes. One byte more returns 400 with "1M"
            // passed into the localized message.
            if (bytes.Length > 1 * 1024 * 1024) //1M
            {
                return BadRequest(_stringLocalizer.GetString(LoggingEvents.UploadFileSize, "1M"));
            }

            //文件扩展名
            var idx = file.FileName.LastIndexOf('.');
            // A name without a dot gives -1, which is clamped to 0, so the whole name becomes the
            // "extension". "me.png" yields ".png", while "photo" yields "photo". The stored name
            // is a new GUID followed by that suffix.
            idx = Math.Max(0, idx);
            var extension = file.FileName.Substring(idx);
            //文件名
            var fileName = $"{Guid.NewGuid()}{extension}";

            // Id takes the existing photo row's id when the user already has one, otherwise 0.
            // That value is handed to UpdateUserPhoto along with the owner.
            var avatar = new SmallFileEntity
            {
                Id = (await _repository.GetUserPhotoById(id))?.Id ?? 0,
                Owner = id,
                Type = 0,
                Files = bytes,
                Name = fileName,
                FileType = file.ContentType,
                Size = (int)file.Length,
                CreateDate = DateTime.Now
            };

            await _repository.UpdateUserPhoto(avatar);

            var profile = (HttpContext.User as UserPrincipal).Profile;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectUpdate, CoreString.Avatar),
                ObjectId = id
            };

            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Avatar));
            }

            return NoContent();
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/email")]
        [Obsolete]
        public async Task<IActionResult> GetUserEmail(int id)
        {
            var user = HttpContext.User as UserPrincipal;
            // Only the caller's own email settings are returned. Other ids get 404.
            if(id != user.Profile.Id){
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            // When no EmailEntity exists, an unsaved one is built from the Email column of the
            // user row, so the response has the same shape either way.
            var entity = await _repository.GetEntityAsync<EmailEntity>(e => e.Owner == id, null, false);
            if (entity == null)
            {
                var userEntity = await _repository.GetEntityAsync<UserEntity>(e => e.Id == id, e => new UserEntity{Id = e.Id, Email = e.Email}, false);
                entity = new EmailEntity{Owner = id, Address = userEntity?.Email};
            }

            return Ok(_mapper.Map<EmailResource>(entity));
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/email")]
        public async Task<IActionResult> UpdateUserEmail(int id, [FromBody] EmailResource resource,
        [FromServices]ICryptographyAlgorithmFactory algorithmFactory)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id){
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var input = _mapper.Map<EmailEntity>(resource);
            var entity = await _repository.GetEntityAsync<EmailEntity>(e => e.Owner == id);
            if (entity == null)
            {
                entity = new EmailEntity { Owner = id };
            }

            // The address is trimmed and lower-cased before it is used. The cast password is
            // stored in Credential through HashEncryptString with the address as first argument.
            entity.Address = input.Address.Trim().ToLower();
            // SendEmailAsync reverses this with HashDecryptString(from.Address, from.Credential),
            // so decryption relies on Address keeping the exact value used here.
            entity.Credential = algorithmFactory.HashEncryptString(entity.Address, resource.Password);
            // SMTP host and port are reset to empty and 0 on every save through this endpoint.
            entity.SmtpHost = string.Empty;
            entity.SmtpPort = 0;
            await _repository.UpdateUserEmail(entity);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.Email));
            }

            return Ok();
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPost("{id}/signature")]
        public async Task<IActionResult> UpdateUserSignature(int id, [FromServices] IBlobFileProvider blobFileProvider,
            [FromServices] ILargeFileRepository largeFileRepository, [FromServices] IDistributedCache distributedCache)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The caller may set only their own signature unless they are a designer.
            if(id != profile.Id && !HttpContext.IsDesigner()){
                return BadRequest();
            }

            var file = Request.Form.Files.FirstOrDefault();
            // Unlike the avatar endpoint, a missing file returns 400 with the no-upload message.
            if (file == null) return BadRequest(_stringLocalizer.GetString(LoggingEvents.NoUploadFile));
            
            // Path holds only an eight-digit year-month-day folder name taken from local time. The
            // blob provider receives the entity when writing the file.
            var dateDir = DateTime.Now.ToString("yyyyMMdd");
            var entity = new LargeFileEntity{
                Name = file.FileName,
                Owner = id,
                CreateDate = DateTime.Now,
                FileType = file.ContentType,
                Size = (int)file.Length,
                Path = dateDir,
                Type = 0
            };

            // The file row is added first, and its Id is then copied into the Signature of the
            // user stub below.
            await largeFileRepository.AddLargeFile(entity);

            var user = new UserEntity{Id = id, Signature = entity.Id};
            // A stub holding only Id and Signature is attached with just Signature marked
            // modified, so the save changes that one column without loading the user.
            _repository.Attach(user).Property(e=>e.Signature).IsModified = true;
            var log = new LogEntity
            {
                Operation = _stringLocalizer.GetString(CoreString.OpObjectCreate, CoreString.Avatar),
                ObjectId = entity.Id,
                ObjectName = entity.Name
            };

            await _repository.AddSystemLog(log);

            if (await _repository.SaveAsync() <= 0)
            {
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.UpdateServerError, CoreString.User));
            }

            // The file bytes are written to blob storage only after SaveAsync succeeds. A failed
            // save returns 500 before any file is stored.
            var fileInfo = await blobFileProvider.WriteFileAsync(file, entity);
            // A 48-pixel thumbnail is started for files larger than the provider's threshold whose
            // content type it accepts. The response does not wait for it.
            if(fileInfo!=null && file.Length > blobFileProvider.ThumbnailSizeThreshold && blobFileProvider.EnableThumbnail(file.ContentType)){
                blobFileProvider.BuildThumbnailAsync(fileInfo.PhysicalPath, 48).ConfigureAwait(false);
            }

            // When users update their own signature, the cached profile under the request's
            // profile key is rewritten in protobuf form, so later requests see the new signature
            // id. A designer editing someone else leaves that cache alone.
            if(profile.Id == id){
                profile.Signature = entity.Id;
                var profileCacheKey = HttpContext.GetProfileIndex();
                distributedCache.SetProtobuf<UserContext>(profileCacheKey, profile);
            }
            
            return Ok();
        }

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/profiles")]
        public async Task<IActionResult> GetUserProfile(int id, [FromServices] IBlobFileProvider blobFileProvider){
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // Same rule as the upload: self or designer, otherwise a bodiless 400.
            if(id != profile.Id && !HttpContext.IsDesigner()){
                return BadRequest();
            }

            var user = await _repository.GetEntityAsync<UserEntity>(e => e.Id == id,
                    e => new UserEntity{Id = e.Id, Name = e.Name, Email = e.Email, Signature = e.Signature}, false);
            // Email details are added only for the caller's own profile. A designer viewing
            // another user gets a null email entry.
            EmailEntity email = null;
            if(id==profile.Id){
                email = await _repository.GetEntityAsync<EmailEntity>(e => e.Owner == id, null, false);
                if (email == null)
                {
                    email = new EmailEntity{Owner = id, Address = user?.Email};
                }
            }

            // A signature file is looked up only when the user's Signature id is positive.
            LargeFileEntity signatureEntity = user.Signature > 0 ? await _repository.GetEntityAsync<LargeFileEntity>(e => e.Id == user.Signature, null, false): null;
            var result = new Dictionary<string, object>{
                ["id"]= user.Id,
                ["name"]= user.Name,
                ["email"]= email == null ? null: _mapper.Map<EmailResource>(email),
                ["signature"]=  string.Empty
            };

            // When the blob exists, the signature is inlined as base64 text in the same "data:
            // ...; base64,..." layout as the avatar. Otherwise the entry stays an empty string.
            var fileInfo = signatureEntity== null ? null : blobFileProvider.GetFileInfo(signatureEntity);
            if(fileInfo!=null && fileInfo.Exists){
                using (var stream = fileInfo.CreateReadStream()){
                    byte[] bytes = new byte[fileInfo.Length];
                    await stream.ReadAsync(bytes, 0, bytes.Length);

                    var returnVal = Convert.ToBase64String(bytes);
                    result["signature"]=$"data: {signatureEntity.FileType}; base64,{returnVal}";
                }
            }

            return Ok(result);
        }

        //
        // GET: /users/{id}/templates?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates")]
        public async Task<IActionResult> GetUserTemplate(int id, [FromQuery] int endType, [FromQuery] int shape)
        {
            var user = HttpContext.User as UserPrincipal;
            // The caller must request their own id, and that user row must still exist. Either
            // failure gives 404.
            if(id != user.Profile.Id ||
                !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            // Web clients see templates with State set, and endType 1 switches to MobileState.
            // Hidden templates are excluded in both cases.
            Expression<Func<TemplateEntity, bool>> predicate = e => e.State && !e.Hide;
            if(endType == 1){
                predicate = e => e.MobileState && !e.Hide;
            }

            //查用户有权查看的模版
            var templates = await _repository.GetUserTemplate(id, predicate);

            //查可查看模版所在的目录或绑定到用户的目录
            var userCategorys = await _repository.GetUserTemplateCategorys(templates.Select(e=>e.Owner).Distinct().ToList());         

            // Shape 0 nests the categories into a tree. Any other value keeps the flat category
            // list, and each category then receives only its own templates.
            if(shape == 0){
                userCategorys = _repository.BuildCategoryTree(userCategorys);
            }

            //生成树型数据            
            var categorys = _mapper.Map<IList<MixUserTemplateTreeNodeResource>>(userCategorys);
            // Breadth-first pass: each dequeued node first queues its existing children, then gets
            // its matching templates appended. Because the templates are appended after the
            // queuing step, they are never queued.
            var queue = new Queue<MixUserTemplateTreeNodeResource>();
            foreach(var item in categorys){
                queue.Enqueue(item);
            }
            var unhandled = _mapper.Map<IList<MixUserTemplateTreeNodeResource>>(templates);
            while (queue.Any())
            {
                var current = queue.Dequeue();
                //子级入队
                foreach(var child in current.Children){
                    queue.Enqueue(child);
                }
                //叶子节点入列表
                foreach(var leaf in unhandled.Where(t=>t.Owner == current.Id).OrderBy(t=>t.Seq).ThenBy(t=>t.Id)){
                    current.Children.Add(leaf);
                    unhandled.Remove(leaf);
                }
            }
            // Templates whose Owner matched no node are left out of the response and only logged
            // by name.
            if(unhandled.Any()){
                _logger.LogInformation("templates which missing category: " + string.Join(',',unhandled.Select(e=>e.Name)));
            }

            return Ok(categorys);
        }

        //
        // GET: /users/{id}/quicktemplates?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/quicktemplates")]
        public async Task<IActionResult> GetUserQuickTemplate(int id)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id ||
                !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            var templates = await _repository.GetUserQuickTemplate(id);
            // Only the id, name and type members of each quick template are returned.
            return Ok(templates.ToDynamicEnumerable("id,name,type"));
        }

        //
        // GET: /users/{id}/templates/{templateId}/permissions?
        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/permissions")]
        public async Task<IActionResult> GetUserTemplatePermission(int id, int templateId, int reportId, [FromQuery] string fields,
        [FromServices]ITemplatePermissionRepository permissionRepository)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id ||
                !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            var resource = new JObject();
            //获取用户
            var permissions = await permissionRepository.GetTemplatePermissionAsync(e=> e.UserId == id, e=> e.TemplateId == templateId);

            // With a report id, the repository checks the report against the template's master
            // data sheet. Either tuple item being 0 turns modify, delete and view all false.
            if(reportId > 0){
                //获取字段
                var dataEntity = await _repository.CheckTemplateReportConflict(e=>e.Owner == templateId && e.Type == (int)DataSheetType.Master, reportId);
                if(dataEntity.Item1 == 0 || dataEntity.Item2 == 0){
                    resource["modify"] = false;
                    resource["delete"] = false;
                    resource["view"] = false;
                }else{
                    //检查授权条件
                    var fieldsPermission = await _repository.GetUserTemplateReportPermission(permissions, id, dataEntity.Item1, dataEntity.Item2);
                    //更新
                    resource["modify"] = permissions.Any(e=> e.Modify > 0) && fieldsPermission.Item1;
                    //删除
                    resource["delete"] = permissions.Any(e=> e.Delete > 0) && fieldsPermission.Item2;
                    //查看
                    resource["view"] = permissions.Any(e=> e.View > 0) && fieldsPermission.Item3;
                }
            }else{
                // Without a report id, each of the three values is the smallest positive level
                // across the rows, or 0 when none is positive. Modify levels [0, 3, 1] give 1.
                // These are numbers, whereas the report branch yields booleans.
                resource["modify"] = permissions.Where(e=> e.Modify > 0).OrderBy(e=> e.Modify).Select( e=> e.Modify).FirstOrDefault();
                resource["delete"] = permissions.Where(e=> e.Delete > 0).OrderBy(e=> e.Delete).Select( e=> e.Delete).FirstOrDefault();
                resource["view"] = permissions.Where(e=> e.View > 0).OrderBy(e=> e.View).Select(e=> e.View).FirstOrDefault();
            }
            //Style
            resource["style"] = string.Join(',', permissions.Where(e=>!string.IsNullOrEmpty(e.DynamicStyle))
                .SelectMany(e=>e.DynamicStyle.Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct());
            //Create
            resource["create"] = permissions.Any(e=> e.Create is true);
            //Fastview
            resource["fastView"] = permissions.Any(e=> e.FastView is true);
            //Check
            resource["check"] = permissions.Any(e=> e.Check is true);
            //Uncheck
            resource["uncheck"] = permissions.Any(e=> e.Uncheck is true);
            //Voided
            resource["voided"] = permissions.Any(e=> e.Voided is true);
            //Lock
            resource["lock"] = permissions.Any(e=> e.Lock is true);
            //Unlock
            resource["unlock"] = permissions.Any(e=> e.Unlock is true);
            //Export
            resource["export"] = permissions.Aggregate(0, (p, e) => p | (e.Export ?? 0));
            //Import
            resource["import"] = permissions.Any(e=> e.Import is true);
            //Print
            resource["print"] = permissions.Any(e=> e.Print is true);

            // The fields query is searched case-insensitively for the substrings "DisableField"
            // and "HiddenField", and each match adds that list to the response.
            if(!string.IsNullOrEmpty(fields)){
                //DisableField            
                var fieldSet = new HashSet<int>();
                var flag = "DisableField";
                if(fields.Contains(flag, StringComparison.OrdinalIgnoreCase)){
                    var disableFields = new JArray();
                    foreach(var item in permissions.Where(e=>!string.IsNullOrEmpty(e.DisableField)).Select(e=>e.DisableField)){
                        // The predicate accepts only positive numbers not yet in fieldSet, so rows
                        // "3,5" and "5,0,7" produce 3, 5 and 7 once each. All with a lambda that
                        // returns true serves only to run the append for every accepted number.
                        item.SplitAndParseNumber(e=>e>0 && fieldSet.Add(e)).All(
                            e=> {disableFields.Add(new JValue(e)); return true;});
                    }
                    resource["disableField"] = disableFields;
                }
                
                //HiddenField
                if(fieldSet.Any()) fieldSet.Clear();            
                // fieldSet is emptied before the hidden pass, so a field id can appear in both the
                // disabled and the hidden list.
                flag = "HiddenField";
                if(fields.Contains(flag, StringComparison.OrdinalIgnoreCase)){
                    var hiddenFields = new JArray();
                    foreach(var item in permissions.Where(e=>!string.IsNullOrEmpty(e.HiddenField)).Select(e=>e.HiddenField)){
                        item.SplitAndParseNumber(e=>e>0 && fieldSet.Add(e)).All(
                            e=> {hiddenFields.Add(new JValue(e)); return true;});
                    }
                    resource["hiddenField"] = hiddenFields;
                }
            }

            return Ok(resource);
        }

        //
        // GET: /users/{id}/templates/{templateId}/formats?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/formats")]
        public async Task<IActionResult> GetUserTemplateFormats(int id, int templateId,
        [FromServices]ITemplateRepository repository, [FromServices]ITemplatePermissionRepository permissionRepository)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id ||
                !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Only active style actions of the requested template are loaded. An empty result
            // returns an empty JSON array instead of an empty mapped list.
            Expression<Func<TemplateStyleActionEntity, bool>> predicate = e=>e.Owner == templateId && e.State;
            var entities = await repository.GetTemplateFormatAsync(id, predicate);
            if(entities.Any()){
                var resource = _mapper.Map<IList<ShortStyleActionWebResource>>(entities);
                return Ok(resource);
            }
            return Ok(Array.Empty<object>());
        }

        //
        // GET: /users/{id}/templates/{templateId}/connects?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/connects")]
        public async Task<IActionResult> GetUserTemplateConnect(int id, int templateId, int type, string fields, [FromServices]ITemplateRepository repository)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Type is used as a bit mask. Type 3 matches connects with bit 1 or bit 2 set, and
            // type 0 matches none.
            Expression<Func<TemplateConnectEntity, bool>> predicate = e=> e.Owner == templateId && e.State && (e.Type & type) != 0;
            var connects = await repository.GetTemplateConnectAsync(id, predicate);
            var resource = _mapper.Map<IList<ShortTemplateConnectResource>>(connects);
            return string.IsNullOrWhiteSpace(fields) ? Ok(resource) : Ok(resource.ToDynamicEnumerable(fields));            
        }

        //
        // GET: /users/{id}/templates/{templateId}/links?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/links")]
        public async Task<IActionResult> GetUserTemplateLink(int id, int templateId, int type, string fields, [FromServices]ITemplateRepository repository)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            Expression<Func<TemplateHyperLinkEntity, bool>> predicate;
            // Type 1 narrows the result to hyperlinks timed at paragraph end. Any other value
            // returns all active hyperlinks of the template.
            if(type == 1){
                predicate = e=> e.Owner == templateId && e.State && e.TimingType == (int)HyperLinkTimingType.ParagraphEnd && e.HyperLinkType == (int)HyperLinkType.HyperLink;
            }else{
                predicate = e=> e.Owner == templateId && e.State && e.HyperLinkType == (int)HyperLinkType.HyperLink;
            }
            var connects = await repository.GetTemplateLinkAsync(id, predicate);
            var resource = _mapper.Map<IList<ShortTemplateConnectResource>>(connects);
            return string.IsNullOrWhiteSpace(fields) ? Ok(resource) : Ok(resource.ToDynamicEnumerable(fields)); 
        }
        
        //
        // GET: /users/{id}/templates/{templateId}/actions?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/actions")]
        public async Task<IActionResult> GetUserTemplateAction(int id, int templateId, int type, string fields, [FromServices]ITemplateRepository template)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // All actions owned by the template are requested with no State condition, unlike the
            // neighbouring endpoints.
            Expression<Func<TemplateActionEntity, bool>> predicate = e=> e.Owner == templateId;
            var entities = await template.GetTemplateActionAsync(id, predicate);
            var resource = _mapper.Map<IList<ShortTemplateActionResource>>(entities);
            return string.IsNullOrWhiteSpace(fields) ? Ok(resource) : Ok(resource.ToDynamicEnumerable(fields));
        }
        
        //
        // GET: /users/{id}/templates/{templateId}/codes?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/codes")]
        public async Task<IActionResult> GetUserTemplateCode(int id, int templateId, int type, string fields, [FromServices]ITemplateRepository template)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Only active code entries of the template are loaded, and the fields projection
            // applies as in the other template endpoints.
            Expression<Func<TemplateCodeEntity, bool>> predicate = e=> e.Owner == templateId && e.State;
            var entities = await template.GetTemplateCodeAsync(id, predicate);
            var resource = _mapper.Map<IList<TemplateCodeResource>>(entities);
            return string.IsNullOrWhiteSpace(fields) ? Ok(resource) : Ok(resource.ToDynamicEnumerable(fields));
        }

        //
        // GET: /users/{id}/templates/{templateId}/emails?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/emails")]
        public async Task<IActionResult> GetUserTemplateEmail(int id, int templateId, int type, string fields, [FromServices]ITemplateRepository template)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Only active email entries of the template are loaded, and the fields projection
            // applies as elsewhere.
            Expression<Func<TemplateEmailEntity, bool>> predicate = e=>e.Owner == templateId && e.State;
            var entities = await template.GetTemplateEmailAsync(id, predicate);
            var resource = _mapper.Map<IList<TemplateEmailResource>>(entities);
            return string.IsNullOrWhiteSpace(fields) ? Ok(resource) : Ok(resource.ToDynamicEnumerable(fields));
        }

        //
        // GET: /users/{id}/templates/{templateId}/constraints?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/constraints")]
        public async Task<IActionResult> GetUserTemplateConstraint(int id, int templateId, [FromServices]ITemplateRepository template)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Only active controls with ApplyTime of 0 or less are returned, and no fields
            // projection is applied.
            Expression<Func<ControlEntity, bool>> predicate = e=>e.Owner == templateId && e.State && e.ApplyTime <= 0;
            var entities = await template.GetTemplateControlAsync(id, predicate);
            var resource = _mapper.Map<IList<ControlResource>>(entities);
            return Ok(resource);
        }

        //
        // GET: /users/{id}/templates/{templateId}/classification?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/templates/{templateId}/classification")]
        public async Task<IActionResult> GetUserTemplateClassification(int id, int templateId, [FromServices]ITemplateRepository template)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id)
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }
            if(!await _repository.CheckConflictAsync<TemplateEntity>(e=>e.Id == templateId))
            {
                    return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.Template));
            }

            // Only active classifications of the template are returned, mapped to
            // ClassificationResource without projection.
            Expression<Func<ClassificationEntity, bool>> predicate = e=>e.Owner == templateId && e.State;
            var entities = await template.GetTemplateClassificationAsync(id, predicate);
            var resource = _mapper.Map<IList<ClassificationResource>>(entities);
            return Ok(resource);
        }

        //
        // GET: /users/{id}/workflow?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflow")]
        public async Task<IActionResult> GetUserWorkFlow(int id, [FromQuery] int endType, [FromQuery] int templateId)
        {
            // Predicate choices: a positive templateId with endType 1 filters on Id and
            // MobileState, a positive templateId otherwise on Id and State, no template with
            // endType 1 on MobileState, and the default on State.
            Expression<Func<TemplateEntity, bool>> predicate = e => e.State;
            if(templateId > 0){
                predicate = e => e.Id == templateId && e.State;
                if(endType == 1){
                    predicate = e => e.Id == templateId && e.MobileState;
                }
            }else if(endType == 1){
                predicate = e => e.MobileState;
            }

            var entities = await _repository.GetUserWorkFlow(id, predicate);
            if(templateId > 0){
                // The result is filtered again in memory on TemplateId, because the Id predicate
                // above is on the template entity while each workflow item carries its own
                // TemplateId.
                entities = entities.Where(e=>e.TemplateId == templateId).ToList();
            }

            // A single template on the web client returns the flat workflow list without building
            // any category tree.
            if(templateId > 0 && endType == 0) {
                var resource1 = _mapper.Map<IList<MixUserWorkFlowTreeNodeResource>>(entities);
                return Ok(resource1);
            }

            //查询可查看流程所在的目录
            var userCategorys = await _repository.GetUserWorkFlowCategorys(entities.Select(e=>e.Owner).ToList());

            // Unlike GetUserTemplate, this endpoint builds the category tree on every call that
            // gets this far.
            userCategorys = _repository.BuildCategoryTree(userCategorys);

            //生成树型数据
            
            var categorys = _mapper.Map<IList<MixUserWorkFlowTreeNodeResource>>(userCategorys);
            var queue = new Queue<MixUserWorkFlowTreeNodeResource>();
            foreach(var item in categorys){
                queue.Enqueue(item);
            }
            var unhandled = _mapper.Map<IList<MixUserWorkFlowTreeNodeResource>>(entities);
            while (queue.Any())
            {
                var current = queue.Dequeue();
                //子级入队
                foreach(var child in current.Children){
                    queue.Enqueue(child);
                }
                //叶子节点入列表
                foreach(var leaf in unhandled.Where(t=>t.Owner == current.Id).OrderBy(t=>t.Seq)){
                    current.Children.Add(leaf);
                    unhandled.Remove(leaf);
                }
            }
            if(unhandled.Any()){
                _logger.LogInformation("workflows which missing category: " + string.Join(',',unhandled.Select(e=>e.Name)));
            }

            return Ok(categorys);            
        }

        //
        // GET: /users/{id}/workflows/task?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflows/task")]
        public async Task<IActionResult> GetUserWorkFlowFromTask(int id, [FromQuery] WorkflowTaskPagingRequest request)
        {
            var user = (HttpContext.User as UserPrincipal).Profile;
            // Type is parsed case-insensitively into WorkflowTaskType. An unknown name or a
            // foreign user id returns 400.
            if(id != user.Id || !Enum.TryParse(request.Type, true, out WorkflowTaskType taskType)) {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The id is wrapped in commas so Contains matches a whole id inside a comma-separated
            // ExecUser list. For user 12, ",3,12," matches ",12,". For user 1, the search ",1,"
            // does not match that list. This relies on ExecUser storing leading and trailing
            // commas.
            string suid = $",{id},";
            Expression<Func<WorkFlowTaskEntity, bool>> dealPredicate = null;
            Expression<Func<WorkFlowTaskEntity, bool>> predicate = null;
            Expression<Func<WorkFlowInstanceEntity, bool>> instancePredicate = null;
            switch(taskType){
                case WorkflowTaskType.todo:
                predicate = e=> e.Type != 4 && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending
                || (e.State == (int)WorkflowTaskState.Processing && e.DealUser == id));
                break;

                case WorkflowTaskType.MyUnfinished:
                predicate = e=> e.State == (int)WorkflowTaskState.Finished && e.DealUser == id && e.ExecUser.Contains(suid);
                break;

                // Done passes two predicates: pending tasks, and a separate deal predicate for
                // tasks this user finished. How they are combined is left to
                // GetUserWorkFlowFromTask.
                case WorkflowTaskType.Done:
                predicate = e=> e.State == (int)WorkflowTaskState.Pending;
                dealPredicate = e=> e.State == (int)WorkflowTaskState.Finished && e.DealUser == id && e.ExecUser.Contains(suid);
                break;

                case WorkflowTaskType.completed:
                predicate = e=> e.Type != 4 && e.ExecUser.Contains(suid) && e.State == (int)WorkflowTaskState.Finished && e.DealUser == id;
                break;

                case WorkflowTaskType.circulation:
                predicate = e=> e.Type == 4 && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending
                || (e.State == (int)WorkflowTaskState.Processing && e.DealUser == id));
                break;

                // Initiated filters workflow instances instead of tasks: Status 0 and started by
                // this user.
                case WorkflowTaskType.initiated:
                instancePredicate = e=> e.Status == 0 && e.StartUser == id;
                break;

                // Enum values without a case return an empty list without querying.
                default:
                return Ok(Array.Empty<MixUserWorkFlowTreeNodeResource>());
            }

            // Predicates not set by the chosen case are passed as null.
            var entities = await _repository.GetUserWorkFlowFromTask(id, predicate, dealPredicate, instancePredicate);
            var resource = _mapper.Map<IList<MixUserWorkFlowTreeNodeResource>>(entities);
            return Ok(resource);
        }

        //
        // GET: /users/{id}/workflowobjects?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflowobjects")]
        public async Task<IActionResult> GetUserWorkFlowObjects(int id, [FromQuery] WorkflowInstancePagingRequest request,
        [FromServices]IWorkFlowRepository repository)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            if(id != profile.Id)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Uid is overwritten with the caller's id, so the paged query is scoped to the caller
            // whatever the query string held.
            request.Uid = profile.Id;
            var entities = await repository.GetWorkFlowInstanceListAsync(request);
            Response.Headers.AddXPagination(entities);            
            var resource = _mapper.Map<IList<WorkFlowInstanceResource>>(entities);
            return Ok(resource);    
        }

        //
        // GET: /users/{id}/workflowtasks?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflowtasks")]
        public async Task<IActionResult> GetUserWorkFlowTasks(int id, [FromQuery] WorkflowTaskPagingRequest request, 
        [FromServices]IWorkFlowRepository repository)
        {
            var user = (HttpContext.User as UserPrincipal).Profile;
            if(id != user.Id || !Enum.TryParse(request.Type, true, out WorkflowTaskType taskType)) {
                    return BadRequest(_stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            
            string suid = $",{id},";
            Expression<Func<WorkFlowTaskEntity, bool>> predicate = null;
            switch(taskType){
                case WorkflowTaskType.todo:
                predicate = e=> e.Type != 4 && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending
                || (e.State == (int)WorkflowTaskState.Processing && e.DealUser == id)); 
                break;

                // Here MyUnfinished and Done share one predicate, tasks this user finished, unlike
                // the split predicates in GetUserWorkFlowFromTask.
                case WorkflowTaskType.MyUnfinished:
                case WorkflowTaskType.Done:
                predicate = e=> e.State == (int)WorkflowTaskState.Finished && e.DealUser == id && e.ExecUser.Contains(suid); 
                break;

                case WorkflowTaskType.completed:
                predicate = e=> e.Type != 4 && e.ExecUser.Contains(suid) && e.State == (int)WorkflowTaskState.Finished && e.DealUser == id; 
                break;  

                case WorkflowTaskType.circulation:
                predicate = e=> e.Type == 4 && e.ExecUser.Contains(suid) && (e.State == (int)WorkflowTaskState.Pending
                || (e.State == (int)WorkflowTaskState.Processing && e.DealUser == id)); 
                break;

                case WorkflowTaskType.initiated:
                // Initiated sets Uid on the request and selects Type 1 tasks created by this user.
                request.Uid = id;
                predicate = e=> e.Type == 1 && e.CreateUser == id; 
                break;                 
            }

            // When no case set a predicate, an empty page 1 is built with the requested page size
            // and a total of 0. It still passes through the pagination headers.
            var entities = predicate != null ? await repository.GetWorkFlowTaskListAsync(request, predicate) :
                new PagingResult<WorkFlowTaskEntity>(1, request.PageSize, 0, Enumerable.Empty<WorkFlowTaskEntity>());
            
            Response.Headers.AddXPagination(entities);            
            var resource = _mapper.Map<IList<WorkFlowTaskResource>>(entities);
            return Ok(resource);    
        }

        //
        // GET: /users/{id}/workflowtasks/statistics?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflowtasks/statistics")]
        public async Task<IActionResult> GetUserWorkflowSummary(int id)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            // The id must be positive and equal to the caller's id. Otherwise the endpoint returns
            // 400.
            if(id <= 0 || id != profile.Id)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            dynamic resource = await _repository.GetUserWorkFlowStaticsAsync(id, null);
            return Ok(resource);    
        }

        //
        // GET: /users/{id}/workflowtasks/month?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflowtasks/month")]
        public async Task<IActionResult> GetUserWorkflowSummaryMonth(int id, [FromQuery] DateTime date)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            if(id <= 0 || id != profile.Id)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // The date is passed as given, and the repository decides the month window.
            dynamic resource = await _repository.GetUserWorkFlowMonthStaticsAsync(id, date);
            return Ok(resource);    
        }

        //
        // GET: /users/{id}/workflowtasks/chart?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/workflowtasks/chart")]
        public async Task<IActionResult> GetUserWorkflowSummaryChart(int id, [FromQuery] DateTime date)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            if(id <= 0 || id != profile.Id)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }

            // Only tasks created in the same calendar year as the date query are counted.
            Expression<Func<WorkFlowTaskEntity, bool>> predicate = e=>e.CreateDate.Year == date.Year;
            var resource = await _repository.GetUserWorkFlowChartStaticsAsync(id, predicate);
            var summarys = new List<WorkFlowTaskStatics>(12);
            // The result is padded to twelve months, creating zero-count entries for missing
            // months and stamping the year on each. Repository rows for months 2 and 5 give twelve
            // entries, ten of them with Count 0.
            for(int i=1; i<=12;i++){
                var item = resource.FirstOrDefault(e=>e.Month == i);
                if(item == null) item = new WorkFlowTaskStatics{Month = i,  Count = 0};
                item.Year = date.Year;
                summarys.Add(item);
            }

            return Ok(summarys);
        }

        //
        // GET: /users/{id}/notifications/statistics?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/notifications/statistics")]
        public async Task<IActionResult> GetUserNotificationSummary(int id)
        {
            var profile = (HttpContext.User as UserPrincipal).Profile;
            if(id <= 0 || id != profile.Id)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            
            // The repository's notification statistics are returned unchanged after the self
            // check.
            var resource = await _repository.GetUserNotificationStaticsAsync(id);
            return  Ok(resource);    
        }

        //
        // GET: /users/{id}/strategys?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/strategys")]
        public async Task<IActionResult> GetUserStrategy(int id, [FromQuery] int endType, [FromQuery] int type = 0)
        {
            // Active strategies only, and endType 1 also requires the Mobile flag.
            Expression<Func<StrategyEntity, bool>> predicate = e => e.State;
            if(endType == 1){
                predicate = e => e.Mobile && e.State;
            }
            var strategys = await _repository.GetUserStrategy(id, predicate);
            // Type 0 returns the flat strategy list. Any other value builds the category tree with
            // the same breadth-first attachment, ordered by Seq.
            if(type == 0){
                var resource1 = _mapper.Map<IList<ShortStrategyResource>>(strategys);
                return Ok(resource1);
            }

            //查询可用套打所在的目录
            var userCategorys = await _repository.GetUserStrategyCategorys(strategys.Select(e=>e.Owner).ToList());

            userCategorys = _repository.BuildCategoryTree(userCategorys);

            //生成树型数据
            
            var categorys = _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(userCategorys);
            var queue = new Queue<MixUserStrategyTreeNodeResource>();
            foreach(var item in categorys){
                queue.Enqueue(item);
            }
            var unhandled = _mapper.Map<IList<MixUserStrategyTreeNodeResource>>(strategys);
            while (queue.Any())
            {
                var current = queue.Dequeue();
                //子级入队
                foreach(var child in current.Children){
                    queue.Enqueue(child);
                }
                //叶子节点入列表
                foreach(var leaf in unhandled.Where(t=>t.Owner == current.Id).OrderBy(t=>t.Seq)){
                    current.Children.Add(leaf);
                    unhandled.Remove(leaf);
                }
            }
            if(unhandled.Any()){
                _logger.LogInformation("strategys which missing category: " + string.Join(',',unhandled.Select(e=>e.Name)));
            }

            return Ok(categorys);            
        }

        //
        // PUT: /users/{id}/mobilebinding

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpPut("{id}/mobilebinding")]
        public async Task<IActionResult> UntyUserMobileBinding(int id, [FromQuery] int type = 1)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id || !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }

            // The endpoint type defaults to 1 and is mapped to a claim type name. A type without a
            // mapping gives null, so nothing is removed and 200 is still returned.
            var claimtype = GetEndPointClaimType((EndPointType)type);
            if(claimtype != null){
                // Only the first matching claim is deleted, and it is saved immediately. When no
                // claim matches, nothing is saved and the response is still 200.
                var userClaim = await _repository.GetEntityAsync<IdentityUserClaimEntity>(e=>e.UserId == id && e.ClaimType == claimtype);
                if(userClaim != null){
                    await _repository.DeleteEntityAsync(userClaim);
                    await _repository.SaveAsync();
                }
            }
            return Ok();
        }

        //
        // GET: /users/{id}/permissions?

        [TypeFilter(typeof(TokenFilterAttribute), IsReusable = true)]
        [HttpGet("{id}/permissions")]
        public async Task<IActionResult> GetTargetPermissionByUser(int id, [FromQuery] int type, [FromQuery] string[] obj)
        {
            var user = HttpContext.User as UserPrincipal;
            if(id != user.Profile.Id || !await _repository.CheckConflictAsync<UserEntity>(e=>e.Id == id))
            {
                return NotFound(_stringLocalizer.GetString(LoggingEvents.NotExist, CoreString.User));
            }            
            
            // The type and the repeated obj query values go to the repository unchanged after the
            // self and existence checks.
            var resource = await _repository.GetTargetPermissionAsync(id, type, obj);
            return Ok(resource);
        }

        /// <summary>
        /// Body model shared by RegisterUser and RegisterActivation. Registration reads the user
        /// name, password, email, State and Sid. Activation reads Sid and Code.
        /// </summary>
        public class RegisterRequest{
            /// <summary>
            /// A client that sends this value as State asks for the captcha branch in RegisterUser.
            /// </summary>
            public const string RegisterCaptchaKey = "_register_captcha_key_";
            [JsonProperty("name")]
            public string UserName {get;set;}
            [BindProperty(Name = "password")]
            public string Password {get;set;}
            [BindProperty(Name = "email")]
            public string Email {get;set;}
            /// <summary>
            /// geetest 
            /// </summary>
            [BindProperty(Name="sid")]
            public string Solution{get;set;}
            /// <summary>
            /// gt3
            /// </summary>
            [BindProperty(Name="state")]
            public string State{get;set;}
            /// <summary>
            /// email code
            /// </summary>
            [BindProperty(Name="sid")]
            public string Sid{get;set;}
            [BindProperty(Name="code")]
            public string Code{get;set;}
        }

        //
        // POST: /users/register?
        [AllowAnonymous]
        [HttpPost("register")]
        public async Task<IActionResult> RegisterUser(
            [FromBody] RegisterRequest request,
            [FromServices]ICurrentDbConnection connection,
            [FromServices]ICredentialRepository credential,
            [FromServices]IPasswordHasher passwordHasher,
            [FromServices]IPasswordValidator passwordValidator,
            [FromServices]IServiceProvider serviceProvider)
        {
            // Key is set from Sid before the "register" setting is read, so that read, like any
            // later one through connection, uses this key.
            connection.Key = request.Sid;
            // The solution's self-registration switch is its "register" annotation (the local login provider's).
            var accountRegister = new Renvevio.Options.AccountRegisterOptions { Enable = connection["register"] is true };
            // A disabled registration setting answers 404, as if the endpoint did not exist.
            if(!accountRegister.Enable)
            {
                return NotFound();
            }

            if(!ModelState.IsValid)
            {
                    return BadRequest(
                        _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // Captcha comes from the AccountRegisterOptions constructor, since only Enable is
            // assigned above. When it is non-empty, a request without the captcha key in State
            // gets 403.
            if(accountRegister.Captcha.Length > 0 && request.State != RegisterRequest.RegisterCaptchaKey)
            {
                return StatusCode(StatusCodes.Status403Forbidden);
            }
            //check gt3
            if(request.State == RegisterRequest.RegisterCaptchaKey){
                // The provider is found through the type name. If the service is not registered,
                // GetService yields null and the captcha check is skipped.
                var captchaProvider = serviceProvider.GetService(Type.GetType("WebApplication.Services.ICaptchaProvider")) as ICaptchaProvider;
                if(captchaProvider != null && !captchaProvider.Validate("register", request.Sid)){
                    return Conflict(_stringLocalizer.GetString(LoggingEvents.SecurityCodeInvaliad));
                }
            }

            // The requested name is checked against LoginProviderEntity names, and a match gives
            // 409.
            var lp = await _repository.GetEntityAsync<LoginProviderEntity>(e=> e.Name == request.UserName);
            if(lp != null){
                return Conflict(_stringLocalizer.GetString(LoggingEvents.NameConflict, CoreString.User));
            }
            //executing pasword verification
            var errs = await passwordValidator.ValidateAsync(new UserEntity{Name = request.UserName}, request.Password);
            if(errs.Any()){
                return Conflict(errs);
            }

            // The account is created inactive, with State false, and both LoginName and Name set
            // to the requested user name. Activation later sets State to true.
            var user = new UserEntity{
                Avatar = "~/images/avatar.png",
                CreateDate = DateTime.Now,
                Email = request.Email,
                LoginName = request.UserName,
                Name = request.UserName,
                Password = passwordHasher.HashPassword(request.Password),
                PasswordLastChanged = DateTime.UtcNow,
                State = false
            };

            // The user is saved before the email is sent, so it has an id for the activation
            // credential. If sending fails the response is 500, but the inactive user stays
            // committed.
            try{
                await _repository.AddUser(user);
                await _repository.SaveAsync();
                //send email async
                var result = await SendEmailAsync(serviceProvider, user);
                if(result != null){
                    return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Email, result));
                }
            }catch(Exception e){
                _logger.LogError(e, "Error create user and send email", connection.Key);
                return this.ServerError(_stringLocalizer.GetString(LoggingEvents.AddServerError, CoreString.Email));
            }

            return Ok();
        }

        /// <summary>
        /// Returns null on success and a localized error message otherwise. RegisterUser treats any
        /// non-null result as failure.
        /// </summary>
        async Task<string> SendEmailAsync(IServiceProvider serviceProvider, UserEntity user){
            if(!MimeKit.MailboxAddress.TryParse(user.Email, out MimeKit.MailboxAddress mailToBox))
            {
                return _stringLocalizer.GetString(LoggingEvents.ParameterError);
            }
            // The sender is the EmailEntity whose Owner is 0. A failed lookup is logged and
            // reported as a parameter error.
            EmailEntity from = null;
            try{
                //账户激活邮件使用系统邮箱发送
                from = await _repository.GetEntityAsync<EmailEntity>(e=>e.Owner == 0, null, false);
            }catch(Exception e){
                _logger.LogError(e, "Get system email error");
                return _stringLocalizer.GetString(LoggingEvents.ParameterError);
            }

            // An unparsable sender address returns the system-mail-invalid message before any SMTP
            // work starts.
            if(!MimeKit.MailboxAddress.TryParse(from?.Address, out MimeKit.MailboxAddress mailFromBox))
            {
                return _stringLocalizer.GetString(LoggingEvents.SystemMailInvaliad);                    
            }

            try{
                var credentialRepository = (ICredentialRepository)serviceProvider.GetService(typeof(ICredentialRepository));
                var algorithmFactory = (ICryptographyAlgorithmFactory)serviceProvider.GetService(typeof(ICryptographyAlgorithmFactory));                    

                // This 12-character code is placed in both mail bodies and stored as the
                // credential, and RegisterActivation matches it against request.Code.
                var code = algorithmFactory.RandomString(12);
            
                mailFromBox.Name = from.Name();
                var message = new MimeKit.MimeMessage();
                message.From.Add(mailFromBox);
                message.To.Add(mailToBox);
                message.Subject = "账户激活";
                var dt = DateTime.Now;
                // Seconds are subtracted so the time shown in the mail ends in :00. For example,
                // 10:42:37 is shown as 10:42:00.
                dt = dt.AddSeconds(-dt.Second);
                var baseBuilder = new MimeKit.BodyBuilder();
                baseBuilder.TextBody = $@"用户你好:

    您于{dt}申请账户激活，以下是本次请求的安全验证码，请复制后在激活页面继续操作。
    安全验证码{code}
    1、为了保障账号的安全性，请在5分钟内完成激活操作，安全验证码使用后失效！
    2、安全验证码过期后会自动失效，请尽快完成操作。
    3、若您没有申请过激活账号，请忽略该邮件，由此给您带来的不便请谅解。

    {dt.ToLongDateString()}";                        
                baseBuilder.HtmlBody = $@"<p>用户你好:</p>
    <p>您于{dt}申请账户激活，以下是本次请求的安全验证码，请复制后在激活页面继续操作。</p>
    <p><b style=""font-size=20px\"">{code}</b></p>
    <ol style=""font-size=12px\"">
    <li>为了保障账号的安全性，请在5分钟内完成激活操作，安全验证码使用后失效！</li>
    <li>安全验证码过期后会自动失效，请尽快完成操作。</li>
    <li>若您没有申请过激活账号，请忽略该邮件，由此给您带来的不便请谅解。</li>
    </ol><br>
    {dt.ToLongDateString()}";
                message.Body = baseBuilder.ToMessageBody();                    
                //send
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    // SecureSocketOptions.Auto lets MailKit choose the TLS mode for the port. The
                    // password is decrypted from Credential with the address as key, mirroring
                    // UpdateUserEmail.
                    await client.ConnectAsync(from.SmtpHost, from.SmtpPort, MailKit.Security.SecureSocketOptions.Auto);
                    await client.AuthenticateAsync(from.Address, 
                        algorithmFactory.HashDecryptString(from.Address, from.Credential));
                    await client.SendAsync(message);
                    await client.DisconnectAsync(true);
                }
                //insert token into db
                await credentialRepository.Add(0, user.Id, CredentialType.RegisterActivation, code, TimeSpan.FromMinutes(5));
                await credentialRepository.SaveAsync();
            }catch(Exception e){
                _logger.LogError(e, "Send password reset email error.");
                return _stringLocalizer.GetString(LoggingEvents.SystemMailInvaliad);
            }

            return null;
        }

        //
        // POST /users/register/activation?
        [AllowAnonymous]
        [HttpPost("activation")]
        public async Task<IActionResult> RegisterActivation([FromBody] RegisterRequest request,
            [FromServices]ICurrentDbConnection connection, [FromServices]ICredentialRepository credential, [FromServices]IUserRepository userRepository)
        {
            CredentialEntity token = null;
            try{
                // Key is set from Sid before the lookup, as in RegisterUser. Any query failure
                // becomes 400.
                connection.Key = request.Sid;
                Expression<Func<CredentialEntity,bool>> predicate = e=>e.Type == (int)CredentialType.RegisterActivation && e.Hash == request.Code && e.UserId == 0 && e.Target > 0;
                var credentialEntity = await _repository.GetEntityAsync<CredentialEntity>(predicate);
                token = credentialEntity;
            }catch(Exception e){
                _logger.LogError(e, "Get register activation credential token error");
                return BadRequest(
                    _stringLocalizer.GetString(LoggingEvents.ParameterError));
            }
            // A code matching no activation credential returns 409.
            if(token == null){
                return Conflict(_stringLocalizer.GetString(LoggingEvents.SecurityCodeInvaliad));
            }
            //删除令牌
            await credential.Delete(token);
            // The token is deleted before the expiry check, so an expired token is removed and
            // saved, and the request gets 409. Each code can be tried once.
            if(token.ExpiredDate < DateTime.UtcNow){
                await _repository.SaveAsync();
                return Conflict(_stringLocalizer.GetString(LoggingEvents.SecurityCodeInvaliad));
            }
            // make user active
            var entity = await _repository.GetEntityAsync<UserEntity>(e=>e.Id == token.Target);
            if(entity != null){
                entity.State = true;
                entity.AccessFailedCount = 0;
                entity.PasswordLastChanged = DateTime.UtcNow;
                // Activation sets State, clears AccessFailedCount and restarts
                // PasswordLastChanged. The single SaveAsync below commits these together with the
                // token deletion.
                await userRepository.PatchUser(entity, e=>{
                    e.Property(u=>u.State).IsModified = true;
                    e.Property(u=>u.AccessFailedCount).IsModified = true;
                    e.Property(u=>u.PasswordLastChanged).IsModified = true;
                });
            }
            await _repository.SaveAsync();

            return Ok();
        }

        /// <summary>
        /// Maps four endpoint types to the claim type names stored for their bindings. Any other
        /// value returns null, which UntyUserMobileBinding treats as nothing to remove.
        /// </summary>
        static string GetEndPointClaimType(EndPointType type){
            string claimType = null;
            switch(type){
                case EndPointType.AppWeiXin:
                claimType = "wechat_open_id"; break;
                case EndPointType.AppWorkWeiXin:
                claimType = "work_wechat_open_id"; break;
                case EndPointType.AppDingDing:
                claimType = "ding_talk_open_id"; break;
                case EndPointType.Ldap:
                claimType = "ldap_id"; break;
            }
            return claimType;
        }
    }
}
