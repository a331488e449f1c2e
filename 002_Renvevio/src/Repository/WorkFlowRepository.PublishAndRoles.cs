/*
 * Builds the workflow repository's instance queries, publishing writes and permission lookups on
 * top of the base class's EntityQuery, Add, Update and Delete helpers. GetByPage narrows instances
 * through a flag subquery and a per-user category limit that GetByCategoryLimitByUserId works out
 * from direct and group grants. Publish stores the processes and tasks, then the instance and its
 * linked record, then the current task's image and attachment rows. GetByRoleIds merges approval
 * permissions over a department range from SearchParents with the department's own and any
 * explicit role ids. AddPermissions applies signed permission ids to a workflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Resources;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using static System.FormattableString;
using Renvevio.Request;

namespace Renvevio.Repository
{
    internal partial class WorkFlowRepository : RepositoryBase, IWorkFlowRepository, IRepositoryBase
    {
        public async Task<PagingResult<WorkFlowInstanceEntity>> GetByPage( WorkflowInstancePagingRequest request)
        {
            var q = EntityQuery<WorkFlowInstanceEntity>();
            // User id 1 is the only one treated as admin, and admins skip every creator/executor
            // restriction below.
            var isAdmin = UserId ==  1;
            // For non-admins the outer query further requires the user to be the creator or the
            // executor, matching the visibility condition on the flag side.
            if (!isAdmin)
                q = q.Where(e => e.Creator == UserId || e.Executor == UserId);

            // The flag side selects the instance ids that may be listed; the outer query keeps
            // only instances whose Id appears in it.
            var flagQuery = EntityQuery<WorkFlowInstanceFlagEntity>()
                .Where(e => e.ComId == request.ComId && e.WorkFlowInstanceId == e.WorkFlowInstance.Id);
            if (!isAdmin)
                flagQuery = flagQuery.Where(e => e.WorkFlowInstance.Creator == UserId || e.WorkFlowInstance.Executor == UserId);

            if (!string.IsNullOrEmpty(request.Name))
                flagQuery = flagQuery.Where(e => e.WorkFlowInstance.Entity.Name.Contains(request.Name) ||
                    e.WorkFlowInstance.Creator_ref.Name.Contains(request.Name) ||
                    e.WorkFlowInstance.Executor_ref.Name.Contains(request.Name));

            // A positive CategoryId filters by that category alone; otherwise the caller's
            // category limit applies. A non-empty limit restricts to those categories. An empty
            // limit hides everything from non-admins. A null limit, returned for unknown users or
            // users with Type > 0, adds no restriction.
            if (request.CategoryId > 0)
                flagQuery = flagQuery.Where(e => e.WorkFlowInstance.CategoryId == request.CategoryId);
            else
            {
                var categoryLimit = await GetByCategoryLimitByUserId();
                if (categoryLimit != null && categoryLimit.Count > 0)
                    flagQuery = flagQuery.Where(e => categoryLimit.Contains(e.WorkFlowInstance.CategoryId));
                else if (categoryLimit != null && !isAdmin)
                    flagQuery = flagQuery.Where(e => false);
            }

            var subQuery = flagQuery.Select(e => e.WorkFlowInstanceId);
            q = q.Where(e => subQuery.Contains(e.Id));

            if (request.Status > 0)
                q = q.Where(e => e.Status == request.Status);

            if (request.CreateRange.IsAvailable)
            {
                if (request.CreateRange.StartTime != null)
                    q = q.Where(e => e.CreatedAt >= request.CreateRange.StartTime.Value);
                if (request.CreateRange.EndTime != null)
                    q = q.Where(e => e.CreatedAt < request.CreateRange.EndTime.Value);
            }

            // Defaults are written back into the request, so the returned page size and page
            // number match those actually used.
            if (request.PageSize <= 0)
                request.PageSize = 20;
            if (request.CurrentPage <= 0)
                request.CurrentPage = 1;

            // The count is taken before paging so it covers every match; e.g. PageSize 20,
            // CurrentPage 3 skips 40 rows and takes up to 20.
            var count = await q.CountAsync();
            var list = await q.OrderByDescending(e => e.CreatedAt)
                                .Skip(request.PageSize * (request.CurrentPage - 1))
                                .Take(request.PageSize)
                                .ToListAsync();

            return new PagingResult<WorkFlowInstanceEntity>
            {
                Count = count,
                CurrentPage = request.CurrentPage,
                PageSize = request.PageSize,
                Records = list
            };
        }

        public async Task<IList<WorkFlowTaskLogEntity>> GetTaskLogList(System.Linq.Expressions.Expression<Func<WorkFlowTaskLogEntity, bool>> predicate)
        {
            // Users are read with query filters ignored, so a log's handler name still resolves
            // when the user row is normally filtered out; the left join keeps logs with no
            // matching user.
            var userQuery = EntityQuery<UserEntity>(true).IgnoreQueryFilters();
            // Logs with no DealDate sort as MaxValue, placing them after every dated log.
            DateTime lastest = DateTime.MaxValue;
            var results = await EntityQuery<WorkFlowTaskLogEntity>()
                .Where(predicate)
                .GroupJoin(userQuery, e => e.DealUser, u => u.Id, (e, logGroup) => new { e, logGroup })
                .SelectMany(h => h.logGroup.DefaultIfEmpty(), (e, l) => new WorkFlowTaskLogEntity
                {
                    Id = e.e.Id,
                    Name = e.e.Name,
                    TaskId = e.e.TaskId,
                    InstanceId = e.e.InstanceId,
                    ActivityId = e.e.ActivityId,
                    DealType = e.e.DealType,
                    DealUser = e.e.DealUser,
                    Handler = l.Name,
                    DealDate = e.e.DealDate,
                    Description = e.e.Description,
                    SubmissionOpinion = e.e.SubmissionOpinion,
                    OpinionNote = e.e.OpinionNote,
                })
                .OrderBy(e => e.DealDate ?? lastest)
                .ToListAsync();

            //跳转过的记录 Task 与 Deal 合并
            var nolog = new List<WorkFlowTaskLogEntity>();
            // Task-type logs are collapsed to one per ActivityId, keeping the earliest by DealDate
            // with its TaskId cleared; e.g. three Task logs for activity A and one for B become
            // two rows. These rows are appended after all other logs, so they lose their place in
            // the date order.
            foreach (var e in results.Where(e => e.DealType == (int)TaskDealType.Task).GroupBy(e => e.ActivityId))
            {
                var log = e.First();
                log.TaskId = string.Empty;
                nolog.Add(log);
            }
            results.RemoveAll(e => e.DealType == (int)TaskDealType.Task);
            results.AddRange(nolog);

            return results;
        }

        //提交工作流实例并转换成工作
        public async Task Publish(List<ProcessEntity> processes, List<TaskEntity> tasks, WorkFlowInstanceEntity instance, TaskEntity curTask, TranslateTaskResource translatedTask)
        {

            // Processes and tasks are added before the instance is touched.
            await Add(processes);
            await Add(tasks);

            if (instance != null)
            {
                // First requires at least one entry in InstanceFlags and throws otherwise; the
                // collection is then set to null before the instance is saved.
                var instanceFlag = instance.InstanceFlags.First();
                instance.InstanceFlags = null;
                instance.ClientState = "[]";
                instance.DataFields = translatedTask.DataFields;
                // TimesDone counts each publish of this instance and is copied onto the linked
                // record below.
                instance.TimesDone++;

                // With no linked record the instance is inserted as new; otherwise both rows are
                // updated.
                if (instance.Instance == null)
                    await Add(instance);
                else
                {
                    // The linked record is detached from the instance, then given the instance's
                    // id, form, data and modification fields, and each row is updated by its own
                    // call.
                    var flag = instance.Instance;
                    instance.Instance = null;
                    flag.InstanceId = instance.InstanceId;
                    flag.UIDef = instance.UIDef;
                    flag.DataFields = instance.DataFields;
                    flag.TimesDone = instance.TimesDone;
                    flag.Modifier = instance.Modifier;
                    flag.ModifyTime = instance.ModifyTime;
                    flag.FormId = instance.FormId;

                    await Update(instance);
                    await Update(flag);
                }
            }

            if (curTask != null)
            {
                // A null ImgPath leaves stored images untouched; an empty one deletes the task's
                // image without adding a new one.
                if (translatedTask.ImgPath != null)
                {
                    // The task's Origin 0 image rows are removed before the image is re-added;
                    // Origin 1 attachments only when a non-empty originFiles list resubmits them
                    // below.
                    await Delete<WorkFlowTaskFileEntity>(e => e.TaskId == curTask.Id && e.InstanceId == curTask.InstanceId &&
                                                        (e.Origin == 0 || translatedTask.originFiles != null && translatedTask.originFiles.Length > 0));
                    // An empty ImgPath stops here, so the delete above removes the image without a
                    // replacement.
                    if (translatedTask.ImgPath.Length > 0)
                        await Add(new WorkFlowTaskFileEntity
                        {
                            TaskId = curTask.Id,
                            InstanceId = curTask.InstanceId,
                            Origin = 0,
                            ComId = translatedTask.ComId,
                            Filename = curTask.Name + ".png",
                            BusinessId = curTask.Id,
                            Ext = ".png",
                            FileKey = translatedTask.ImgPath,
                        });
                }

                // A null or empty originFiles array leaves Origin 1 attachments as stored.
                if (translatedTask.originFiles != null)
                {
                    if (translatedTask.originFiles.Length > 0)
                    {
                        var all_originFileKeys = translatedTask.originFiles.Select(e => e.fileKey);
                        // Origin 1 rows whose FileKey is not in the submitted list are deleted;
                        // every entry not flagged hasDelete is then added again with one shared
                        // CreatedAt timestamp.
                        await Delete<WorkFlowTaskFileEntity>(e => e.TaskId == curTask.Id && e.InstanceId == curTask.InstanceId &&
                                                            e.Origin == 1 && !all_originFileKeys.Contains(e.FileKey));
                        var originFiles = translatedTask.originFiles.Where(e => !e.hasDelete);
                        var now = DateTime.Now;
                        foreach (var originFile in originFiles)
                        {
                            await Add(new WorkFlowTaskFileEntity
                            {
                                TaskId = curTask.Id,
                                InstanceId = curTask.InstanceId,
                                Origin = 1,
                                ComId = translatedTask.ComId,
                                Filename = originFile.fileName,
                                Creator = translatedTask.Creator,
                                CreatedAt = now,
                                BusinessId = curTask.Id,
                                Ext = FileManager.GetFileExtension(originFile.fileName),
                                FileKey = originFile.fileKey,
                            });
                        }
                    }
                }
            }
        }

        //添加工作组
        public async Task AddUserGroup(int userId, UserGroupEntity group)
        {
            // Replaces the user's group: the current group row is deleted before the new one is
            // added.
            var oldGroup = await Get<UserGroupEntity>(e => e.UserId == userId);
            await Delete(oldGroup);
            await Add(group);
        }

        private async Task<IList<int>> GetByRoleIds(int deptId, int departmentType, string roles)
        {
            // The id set from SearchParents covers the department's MinId..MaxId range and is
            // matched against the requested departmentType, while the department itself is matched
            // against its own DepartmentType.
            HashSet<int> parents = await SearchParents(deptId);
            var department = await GetEntity<DepartmentEntity>(e => e.Id == deptId);

            var orgRoles = await GetRoleIds(department.ComId, departmentType, parents.ToList());
            var selfRoles = await GetRoleIds(department.ComId, department.DepartmentType, new List<int> { department.Id });

            List<int> permissionRoles = new List<int> { };
            // Roles is a comma-separated list of ints; Convert.ToInt32 throws on any part that is
            // not a number, including an empty part such as in "3,,5".
            if (!string.IsNullOrEmpty(roles))
            {
                permissionRoles = roles.Split(',').Select(r => Convert.ToInt32(r)).ToList();
            }
            permissionRoles.AddRange(selfRoles.Select(e => e.PermissionId));

            // Org approvals come first and the list is deduplicated by PermissionId keeping
            // first-seen order; e.g. org permission 7, roles "3,5" and own permission 5 give 7, 3,
            // 5.
            List<int> finalRoles = orgRoles.Concat(permissionRoles
                                            .Select(e => new WorkFlowPermissionEntity() { PermissionId = e }))
                                            .GroupBy(e => e.PermissionId).Select(e => e.Key).ToList();
            return finalRoles;
        }

        private async Task<IList<WorkFlowPermissionEntity>> GetRoleIds(int comId, int deptType, List<int> parents)
        {
            // Only departments in the given id list that also have the given type take part in the
            // join.
            IQueryable<DepartmentEntity> departments;
            departments = EntityQuery<DepartmentEntity>().
                                Where(e => parents.Contains(e.Id) &&
                                e.DepartmentType == deptType);

            var orgApparovals = EntityQuery<WorkFlowOrgApprovalEntity>().Where(e => e.ComId == comId);
            // Returns the company's approval rows whose DepartmentId is one of those departments;
            // rows are not deduplicated here.
            var roles = from approval in orgApparovals
                        join department in departments on approval.DepartmentId equals department.Id
                        select approval;
            return await roles.ToListAsync();
        }

        private async Task<HashSet<int>> SearchParents(int deptId)
        {
            // An unknown deptId yields 0 for both bounds, and equal bounds skip the loop, so
            // either case returns an empty set.
            int minId = await GetMinIdByParentId(deptId);
            int maxId = await GetMaxIdByParentId(deptId);

            HashSet<int> parents = new HashSet<int> { };
            if (minId < maxId)
            {
                // Each department with an Id inside the range contributes every integer in its own
                // MinId..MaxId range; e.g. range 10..12 with rows [10,12], [11,11] and [12,12]
                // yields {10, 11, 12}.
                var list = await EntityQuery<DepartmentEntity>().Where(d => d.Id >= minId && d.Id <= maxId)
                    .Select(d => new { minId = d.MinId, maxId = d.MaxId })
                    .ToListAsync();
                var min = 0;
                var max = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    min = list[i].minId;
                    max = list[i].maxId;
                    for (int j = min; j <= max; j++)
                    {
                        parents.Add(j);
                    }
                }
            }
            return parents;
        }

        private async Task<int> GetMinIdByParentId(int deptId)
        {
            // SingleOrDefaultAsync returns 0 when no department has this id and throws if more
            // than one does.
            return (await EntityQuery<DepartmentEntity>(true).Where(e => e.Id == deptId).Select(s => s.MinId).SingleOrDefaultAsync());
        }

        private async Task<int> GetMaxIdByParentId(int deptId)
        {
            return (await EntityQuery<DepartmentEntity>(true).Where(e => e.Id == deptId).Select(s => s.MaxId).SingleOrDefaultAsync());
        }

        private async Task AddPermissions(int id, IList<IdNameUnitResource> list)
        {
            // Ids without a value are ignored. A negative id removes the permission with the
            // matching positive id, and a non-negative id adds that permission.
            var roles = list.Select(e => e.Id).Where(e => e.HasValue).ToList();
            var removeList = roles.Where(e => e.Value < 0).Select(e => -e.Value).ToList();

            // Removals run before the existing rows are loaded, so a list that both removes and
            // adds one id, such as -4 and 4, deletes the row and then inserts it again.
            if (removeList.Count > 0)
                await Delete<WorkFlowPermissionEntity>(e => e.WorkFlowId == id && removeList.Contains(e.PermissionId));

            IList<WorkFlowPermissionEntity> oldRoles = await EntityQuery<WorkFlowPermissionEntity>()
                .Where(e => e.WorkFlowId == id)
                .ToListAsync();

            // Except also removes duplicates in the input, so each new permission is inserted
            // once; e.g. [-4, 6, 6, null] removes 4 and adds 6 unless 6 already exists.
            var addList = roles.Where(e => e.Value >= 0).Select(e => e.Value)
                .Except(oldRoles.Select(e => e.PermissionId))
                .ToList();
            if (addList.Count == 0)
                return;

            var newList = addList.Select(role => new WorkFlowPermissionEntity() { WorkFlowId = id, PermissionId = role });

            // The Select is lazy, so each row is given the generator's next id as Add enumerates
            // it.
            var generator = ValueGeneratorManager.GetIntGenerator();
            await Add(newList.Select(e =>
            {
                e.Id = generator.Next();
                return e;
            }));
        }

        /// <summary>
        /// The interface member forwards to the private implementation, so GetByPage and interface
        /// callers share one result.
        /// </summary>
        async Task<List<int>> IWorkFlowRepository.GetByCategoryLimitByUserId()
        {
            return await GetByCategoryLimitByUserId();
        }

        /// <summary>
        /// 获取归类权限
        /// </summary>
        private async Task<List<int>> GetByCategoryLimitByUserId()
        {
            //get limits
            List<int> limit = null;
            // User, grant and category lookups all ignore query filters, so they are not narrowed
            // by the usual filters.
            var userQ = EntityQuery<UserEntity>(true).IgnoreQueryFilters().Where(e => e.Id == UserId);

            var userInfo = await userQ.Select(e => new { e.Type, e.ComId }).SingleOrDefaultAsync();

            // Null means no category limit; GetByPage treats it as unrestricted.
            if (userInfo == null)
                return null;

            if (userInfo.Type > 0)
                return null;

            var q = EntityQuery<OperatorLimitEntity>(true).IgnoreQueryFilters().Where(e => e.BusinessType == (int)BusinessType.WorkFlow &&
                                e.PermissionType == (int)PermissionType.Category);
            // Category grants come both from grants made to this user directly and from grants
            // made to each resource the user's group rows point at, all merged into one list.
            var ids = await q.Where(e => e.ResourceType == (int)ResourceType.FsiUser && e.ResourceId == UserId)
                                    .Select(e => e.PermissionId).ToListAsync();

            var groups = await EntityQuery<UserGroupEntity>(true).IgnoreQueryFilters().Where(e => e.UserId == UserId).ToListAsync();
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    var results = await q.Where(e => e.ResourceType == group.ResourceType && e.ResourceId == group.ResourceId)
                                            .Select(e => e.PermissionId).ToListAsync();
                    if (results != null)
                        ids.AddRange(results);
                }
            }

            // Granted ids are kept only when a matching category row exists; when nothing is
            // granted or nothing matches, the result is an empty list rather than null.
            if (ids.Count > 0)
                limit = await EntityQuery<WorkFlowCategoryEntity>().IgnoreQueryFilters().Where(e => ids.Contains(e.Id))
                                                                .Select(e => e.Id).ToListAsync();

            return limit ?? new List<int>();
        }

        public async Task<List<WorkFlowInstanceDraftEntity>> GetInstanceDraftByPage(int id, IList<int?> searchDept, string keyName, int creator, int pageIndex, int pageSize)
        {
            // PageIndex is 1-based here and has no default, so callers must pass a positive page
            // index and page size. Results are limited to the given company, departments in
            // searchDept, names containing keyName and the given creator, newest first.
            var list = await EntityQuery<WorkFlowInstanceDraftEntity>()
               .Where(e => (e.ComId == id) && (searchDept.Contains(e.UserDept)))
               .Where(e => e.InstanceName.Contains(keyName))
               .Where(e => e.Creator == creator)
               .OrderByDescending(e => e.CreatedAt)
               .Skip(pageSize * (pageIndex - 1))
               .Take(pageSize)
               .ToListAsync();
            return list;
        }

        public async Task<PagingResult<WorkFlowForwardHandlersEntity>> GetWorkFlowForwardHandlersEntityByPage(int id, int pageIndex, int? keyId, string keyName, DateTime beginTime, DateTime endTime, int status)
        {
            var pagingResult = new PagingResult<WorkFlowForwardHandlersEntity>();
            // Query filters are ignored, so every forward-handler row of the company can match.
            var queryList = EntityQuery<WorkFlowForwardHandlersEntity>(true).IgnoreQueryFilters().Where(e => e.ComId == id)
                                    .IgnoreQueryFilters();

            // A null keyId also passes this check and adds an Id filter.
            if (keyId != 0) queryList = queryList.Where(e => e.Id == keyId);
            if (keyName != null) queryList = queryList.Where(e => e.FullName.Contains(keyName));
            if (beginTime != null) queryList = queryList.Where(e => e.CreatedAt >= beginTime && e.CreatedAt <= endTime);
            if (status != 0) queryList = queryList.Where(e => e.Status == status);

            // The count runs synchronously and before paging, so it covers all matching rows.
            pagingResult.Count = queryList.Count();

            // The page size is fixed at 20 and pageIndex is used as a zero-based index; e.g.
            // pageIndex 2 skips 40 rows.
            int PageSize = 20;
            int PageIndex = pageIndex;
            pagingResult.PageSize = PageSize;
            pagingResult.CurrentPage = PageIndex;

            var list = await queryList
               .Skip(PageSize * PageIndex)
               .Take(PageSize)
               .ToListAsync();
            pagingResult.Records = list;

            return pagingResult;
        }

        //下级公司工作流数量
        public async Task<List<int>> GetWorkflowCountByComid(List<int> comlist)
        {
            // Returns each company id from comlist that has at least one workflow instance, listed
            // once per company.
            return await EntityQuery<WorkFlowInstanceEntity>().Where(e => comlist.Contains(e.ComId))
                            .GroupBy(e => e.ComId).Select(e => e.Key).ToListAsync();
        }
    }
}
