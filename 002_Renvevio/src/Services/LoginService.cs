/*
 * Assembles a signed-in user's profile from several tables and also records handled workflow steps
 * in the system log. GetProfileAsync reads the user, the user's permission links and their
 * permissions and roles, and the home department link and that department. It then reads the other
 * departments reached through permissions and a unit department from the home department's path,
 * and copies everything into a UserContext. When the user, the department link or the department
 * is missing, it returns LoggingEvents.AccountProfileError instead, so callers receive either that
 * value or a UserContext and must check which.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zennemex.Renvevio.Sql;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Repository;

namespace Renvevio.Services
{
    public class LoginService : RepositoryBase, ILoginService
    {
        public LoginService(ILogger<LoginService> logger, IDbContextProvider provider) : base(logger, provider)
        {

        }

        public async Task<object> GetProfileAsync(int uid)
        {
            // Projects only the listed columns into a new UserEntity, so its other properties keep
            // their defaults.
            var user = EntityQuery<UserEntity>()
                .Where(e => e.Id == uid)
                .Select(e => new UserEntity
                {
                    Id = e.Id,
                    Name = e.Name,
                    LoginName = e.LoginName,
                    State = e.State,
                    Signature = e.Signature
                })
                .FirstOrDefault();

            if (user == null)
            {
                return LoggingEvents.AccountProfileError;
            }

            // These permission ids feed the next query, whose rows supply both the role ids and
            // the departments used further down.
            var permissionIds = await CurrentContext.Set<UserPermissionEntity>().AsNoTracking()
                .Where(e => e.UserId == user.Id)
                .Select(e => e.PermissionId)
                .ToListAsync();

            var permissionRoles = await CurrentContext.Set<PermissionEntity>().AsNoTracking()
                .Where(e => permissionIds.Contains(e.Id))
                .Select(e => new PermissionEntity { Id = e.Id, RoleId = e.RoleId, DeptId = e.DeptId })
                .ToListAsync();

            // Duplicates are kept here, but the role query below returns each matching role once:
            // with role ids 3, 3 and 5, PermissionRoles reads 3,3,5 while Roles holds two names.
            var roleIds = permissionRoles.Select(s => s.RoleId).ToList();

            var roles = await CurrentContext.Set<RoleEntity>().AsNoTracking()
                .Where(e => roleIds.Contains(e.Id))
                .Select(e => new RoleEntity { Name = e.Name })
                .ToListAsync();



            // If several rows link the user to departments, the first one the database returns is
            // taken as the home department.
            var org = await CurrentContext.Set<UserOrgEntity>().AsNoTracking()
                .Where(e => e.UserId == user.Id).FirstOrDefaultAsync();

            if (org == null)
            {
                return LoggingEvents.AccountProfileError;
            }

            var department = await CurrentContext.Set<DepartmentEntity>().AsNoTracking()
                .Where(e => e.Id == org.DeptId)
                .Select(e => new DepartmentEntity { Id = e.Id, Name = e.Name, Code = e.Code, DeptPath = e.DeptPath, FullName = e.FullName })
                .FirstOrDefaultAsync();

            if (department == null)
            {
                return LoggingEvents.AccountProfileError;
            }

            // Part-time departments are those reached through permissions other than the home
            // department; repeated ids are not removed, but the Contains query returns each
            // department once.
            var partTimeDeptIds = permissionRoles.Where(e => e.DeptId != org.DeptId)
                .Select(e => e.DeptId).ToList();

            var partTimeDepts = await CurrentContext.Set<DepartmentEntity>().AsNoTracking()
                .Where(e => partTimeDeptIds.Contains(e.Id))
                .Select(e => new DepartmentEntity { Id = e.Id, Name = e.Name, Code = e.Code })
                .ToListAsync();

            // The comma-joined names follow the order of the database results, since none of these
            // queries sort.
            var result = new UserContext
            {
                Id = user.Id,
                Name = user.Name,
                LoginName = user.LoginName,

                Signature = user.Signature,
                Roles = string.Join(',', roles.Select(e => e.Name).ToList()),
                PermissionRoles = string.Join(',', permissionRoles.Select(e => e.RoleId).ToList()),

                DeptId = department.Id,
                DeptName = department.Name,
                DeptCode = department.Code,
                DeptFullPath = department.DeptPath,
                DeptFullName = department.FullName,

                PartTimeDeptName = string.Join(',', partTimeDepts.Select(e => e.Name).ToList())
            };

            // The unit lookup runs only when the path yields ids; otherwise UnitName and UnitCode
            // stay unset.
            var limit = department.DeptPath.SplitAndParseNumber();
            if (limit.Any())
            {
                // Among the departments in the path that are flagged as a unit, takes the one
                // whose DeptPath sorts highest as a string; when none is flagged, both unit fields
                // become empty strings.
                var d = await CurrentContext.Set<DepartmentEntity>().AsNoTracking()
                                .Where(e =>
                                    limit.Contains(e.Id) &&
                                    e.Unit == true)
                                .OrderByDescending(e => e.DeptPath)
                                .Select(e => new DepartmentEntity
                                {
                                    Id = e.Id,
                                    Name = e.Name,
                                    Code = e.Code
                                })
                                .FirstOrDefaultAsync();
                result.UnitName = d?.Name ?? string.Empty;
                result.UnitCode = d?.Code ?? string.Empty;

            }


            return result;
        }

        /// <summary>
        /// Only calls Update; unlike AddWorkFlowTrace, it makes no SaveAsync call.
        /// </summary>
        public Task UpdateUserTokenAsync(IdentityUserTokenEntity entity)
        {
            Update(entity);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the handled step to the system log under the user who dealt with the task, and
        /// saves it: the flow, the step, the record, the tasks raised and whether the flow ended.
        /// </summary>
        public async Task AddWorkFlowTrace(FlowRecordData data)
        {
            var task = data?.WorkFlowTask;
            if (task == null)
            {
                return;
            }

            // The entry is attributed to the task's dealing user; if that user row cannot be
            // found, UserName ends up null.
            var uid = task.DealUser;
            // Falls back to the task's own name when no activity is supplied.
            var activityName = data.WorkFlowActivity?.Name ?? task.Name;
            var description = $"处理流程任务[{activityName}]";
            // Created task names are de-duplicated before joining, and the end-of-flow part is
            // added only when an instance is supplied; the ReportId of the task ends the
            // description in every case.
            if (data.WorkFlowTasks != null && data.WorkFlowTasks.Any())
            {
                description += ",创建流程任务[" + string.Join(",", data.WorkFlowTasks.Select(e => e.Name).Distinct()) + "]";
            }
            if (data.WorkFlowInstance != null)
            {
                description += $",结束流程[{data.WorkFlowInstance.Name}]";
            }

            // ObjectId prefers the flow's id and falls back to the task's WorkFlowId, while
            // ObjectName stays null when there is no flow.
            var log = new LogEntity
            {
                UserId = uid,
                UserName = await EntityQuery<UserEntity>(false).Where(e => e.Id == uid).Select(e => e.Name).FirstOrDefaultAsync(),
                Operation = $"流程任务[{activityName}]",
                Description = description + $",记录[{task.ReportId}]",
                ObjectType = (int)CategoryType.WorkFlow,
                ObjectId = data.WorkFlow?.Id ?? task.WorkFlowId,
                ObjectName = data.WorkFlow?.Name
            };
            // Without a profile the entry keeps the dealing user set above.
            await AddSystemLog(new[] { log });
            await SaveAsync();
        }
    }
}
