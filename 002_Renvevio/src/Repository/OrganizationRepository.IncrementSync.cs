/*
 * Applies an incremental sync of departments and users from the request's unit collection to the
 * database. It loads the stored departments, users, user-department links and open-id claims, then
 * sorts each incoming unit into the add or update lists by matching it against open-id and
 * login-name mappings. Next it fills in ids, codes and audit fields, and walks the request root's
 * tree breadth-first to set parents, paths and memberships. After that it removes or soft-deletes
 * units marked Deleted and prunes claims, and writes everything in one transaction. Each stage
 * reads state that the earlier stages set, so the order of the blocks matters.
 */
using System;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Renvevio.Interfaces;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Repository {

    /// <summary>
    /// 提供对组织结构仓库的支持
    /// </summary>
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository {

        /// <summary>
        /// 执行增量同步
        /// </summary>
        /// <returns>一个异步操作，其结果为同步结果</returns>
        private async Task<Tuple<object, string, string>> ExecuteIncrementSyncAsync(DepartmentSyncRequest request, UserContext profile, CancellationToken cancellationToken) {
            // The same claim type selects the stored open-id claims to load and tags every claim
            // created in this run.
            const string openIdKey = "work_wechat_open_id";
            // Every Entry, Attach and transaction call below goes through this cast of the
            // repository's database.
            var dbcontext = this.Database as DbContext;

            var (deptOpenMapping, userOpenMapping, userLoginMapping) = this.GetOpenMapping();

            // Departments and users are loaded untracked, so setting Source on a stored user later
            // only changes the in-memory copy that isObsoleteClaim reads.
            var deptDictionary = await this.GetDbSet<DepartmentEntity>().AsNoTracking().ToDictionaryAsync(e => e.Id, cancellationToken);
            var userDictionary = await this.GetDbSet<UserEntity>().AsNoTracking().ToDictionaryAsync(e => e.Id, cancellationToken);
            // Links are tracked so that a changed DeptId can be flagged for saving; because they
            // are keyed by UserId, ToDictionaryAsync throws if a user has two links.
            var userDeptMapping = await this.GetDbSet<UserOrgEntity>().ToDictionaryAsync(e => e.UserId, cancellationToken);
            var idtUserClaims = await this.GetDbSet<IdentityUserClaimEntity>().Where(e => e.ClaimType == openIdKey).ToDictionaryAsync(e => e.Id, cancellationToken);

            // Holds the units allowed by the request's SyncDept and SyncUser flags, including
            // Deleted ones; the four lists below split them by kind and outcome.
            var collection = new List<OrgUnit>();
            var addDeptList = new List<OrgUnit>();
            var updateDeptList = new List<OrgUnit>();
            var addUserList = new List<OrgUnit>();
            var updateUserList = new List<OrgUnit>();
            var addUserClaims = new List<IdentityUserClaimEntity>();
            var addUserOrgs = new List<UserOrgEntity>();

            // 筛选需要同步的组织单元
            foreach (var u in request.Collection) {
                // Units of any other type are dropped, and Deleted units are also subject to the
                // two flags.
                switch (u.Type) {
                    case OrgUnitType.Dept:
                        if (request.SyncDept)
                            collection.Add(u);
                        break;
                    case OrgUnitType.User:
                        if (request.SyncUser)
                            collection.Add(u);
                        break;
                }
            }

            // 区分新增与更新的数据
            // Units the caller marked Deleted keep that state, so step 6 removes them.
            foreach (var u in collection.Where(e => e.State != DataRowState.Deleted)) {
                switch (u.Type) {
                    case OrgUnitType.Dept:
                        if (deptOpenMapping.TryGetValue(u.Id as string, out var dept)) {
                            // Worked cases: mapped id -1 with incoming 5 is added; mapped 7 with
                            // incoming -2 is updated and the mapped entity is removed; a mapped id
                            // of exactly 0 with a negative incoming id matches no branch and stays
                            // in neither list.
                            if (dept.Id < 0 && u.Department.Id < 0) {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else if (dept.Id >= 0 && u.Department.Id >= 0) {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else if (dept.Id < 0 && u.Department.Id >= 0) {
                                addDeptList.Add(u);
                                u.State = DataRowState.Added;
                            }
                            else if (dept.Id > 0 && u.Department.Id < 0) {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                                this.Remove(dept);
                            }
                        }
                        else {
                            // An unmapped unit with a negative id is treated as an update of that
                            // id; any other unmapped unit is new.
                            if (u.Department.Id < 0) {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else {
                                addDeptList.Add(u);
                                u.State = DataRowState.Added;
                            }
                        }
                        break;
                    case OrgUnitType.User:
                        // A user counts as existing when either its open id or its login name is
                        // already mapped.
                        if (userOpenMapping.TryGetValue(u.Id as string, out var user) || userLoginMapping.ContainsKey(u.User.LoginName)) {
                            updateUserList.Add(u);
                            u.State = DataRowState.Modified;
                        }
                        else {
                            addUserList.Add(u);
                            u.State = DataRowState.Added;
                        }
                        break;
                }
            }

            // Departments and users draw ids from separate generators, and every row written in
            // this run shares one creator and one timestamp.
            var deptSeq = this.AllocateGenerator<int>();
            var userSeq = this.AllocateGenerator<int>();
            int creator = profile.Id;
            var createTime = DateTime.Now;

            // Units still marked Deleted take neither branch here and are handled in step 6.
            foreach (var u in collection) {
                switch (u.Type) {
                    case OrgUnitType.Dept: {
                            var dept = u.Department;
                            if (u.State == DataRowState.Added) {
                                // 1.添加部门信息
                                dept.Id = deptSeq.Next();
                                dept.Code = Guid.NewGuid().ToString();
                                dept.CreateUser = creator;
                                dept.CreateDate = createTime;
                                dept.WorkWeChatId = u.Id.ToString();
                            }
                            else if (u.State == DataRowState.Modified) {
                                // 2.更新部门信息
                                if (deptOpenMapping.TryGetValue(u.Id as string, out var dept2)) {
                                    // A non-negative incoming id is swapped for the stored id,
                                    // while a negative one is kept as given.
                                    if (u.Department.Id >= 0)
                                        dept.Id = dept2.Id;
                                    dept.Code = dept2.Code ?? Guid.NewGuid().ToString();
                                }

                                // Covers unmapped updates, which otherwise would have no code.
                                dept.Code = dept.Code ?? Guid.NewGuid().ToString();
                                dept.WorkWeChatId = u.Id.ToString();
                                // The creation audit fields come from the stored row so that
                                // UpdateRange, which writes every column, does not overwrite them.
                                if (deptDictionary.TryGetValue(dept.Id, out var storedDept)) {
                                    dept.CreateUser = storedDept.CreateUser;
                                    dept.CreateDate = storedDept.CreateDate;
                                }
                            }
                        }
                        break;
                    case OrgUnitType.User: {
                            var user = u.User;
                            // Source 3 marks synced users, and isObsoleteClaim relies on that
                            // mark.
                            user.Source = 3;
                            // When true, a new open-id claim is queued for this user.
                            var x = false;

                            if (u.State == DataRowState.Added) {
                                // 3.添加用户信息
                                user.Id = userSeq.Next();
                                user.CreateUser = creator;
                                user.CreateDate = createTime;
                                x = true;
                            }
                            else if (u.State == DataRowState.Modified) {
                                // 4.更新用户信息
                                UserEntity itm = null;
                                // A user matched by open id keeps its claim; a user matched only
                                // by login name gets a new claim, because x becomes true.
                                var found = userOpenMapping.TryGetValue(u.Id as string, out itm);
                                if (found || userLoginMapping.TryGetValue(user.LoginName, out itm)) {
                                    user.Id = itm.Id;
                                    user.Avatar = itm.Avatar;
                                    user.Signature = itm.Signature;
                                    user.Password = itm.Password;
                                    user.IsDeleted = false;
                                    user.CreateUser = itm.CreateUser;
                                    user.CreateDate = itm.CreateDate;
                                    itm.Source = 3;
                                    // Marking the stored copy keeps isObsoleteClaim from treating
                                    // this user's claims as belonging to a non-synced user.
                                    if (userDictionary.TryGetValue(itm.Id, out var storedUser))
                                        storedUser.Source = 3;
                                }
                                x = !found;
                            }

                            if (x) {
                                addUserClaims.Add(new IdentityUserClaimEntity { UserId = user.Id, ClaimType = openIdKey, ClaimValue = u.Id.ToString() });
                            }
                        }
                        break;
                }
            }

            // 5.重新构建层级关系，保证部门与用户的层级关系
            var addOrUpdateDeptList = addDeptList.Concat(updateDeptList).ToArray();
            var addOrUpdateUserList = addUserList.Concat(updateUserList).ToArray();

            // Runs once for each parent-child pair, with index as the child's position. Example:
            // parent FullName "A" and DeptPath "/1/", child Name "B" with Id 5, gives "A/B" and
            // "/1/5/".
            void breadthFirstInvoke(OrgUnit parent, OrgUnit current, int index) {
                // Only department parents set hierarchy; pairs under a user parent are ignored.
                if (parent.Type != OrgUnitType.Dept)
                    return;

                if (current.Type == OrgUnitType.Dept) {
                    // 部门
                    var org = parent.Department;
                    var dept = current.Department;
                    dept.ParentId = parent.Department.Id;
                    dept.FullName = org.FullName + '/' + dept.Name;
                    dept.DeptPath = org.DeptPath + dept.Id + '/';
                    dept.Seq = index;
                }
                else if (current.Type == OrgUnitType.User) {
                    // 用户
                    if (current.State == DataRowState.Modified && userDeptMapping.TryGetValue(current.User.Id, out var depts)) {
                        depts.DeptId = parent.Department.Id;
                        dbcontext.Entry(depts).Property(e => e.DeptId).IsModified = true;
                    }
                    else if (current.State == DataRowState.Modified || current.State == DataRowState.Added) {
                        addUserOrgs.Add(new UserOrgEntity { UserId = current.User.Id, DeptId = parent.Department.Id, CreateUser = creator, CreateDate = createTime });
                    }
                }
            }

            // For the department pass, a unit is a root when its ParentId is null or non-positive,
            // and a child attaches to the unit whose Department.Id equals its ParentId.
            ArrayExtension.BreadthFirstInvoke(
                ArrayExtension.Tree(new List<OrgUnit>(addOrUpdateDeptList) { request.Root },
                SupportType.Dept,
                e => e.Department.ParentId == null || e.Department.ParentId <= 0,
                (p, e) => p.Department.Id == e.Department.ParentId,
                e => e.Id), breadthFirstInvoke);

            // For the user pass, no unit is a root by itself, and a user attaches to the
            // department whose Department.Id equals the unit's Id.
            ArrayExtension.BreadthFirstInvoke(
                ArrayExtension.Tree(new List<OrgUnit>(addOrUpdateUserList) { request.Root },
                SupportType.User,
                e => false,
                (p, e) => p.Department.Id == e.Id,
                e => e.Id), breadthFirstInvoke);

            // 6.处理已移除的部门与用户
            var limitset = addOrUpdateDeptList.Select(e => e.Department.Id).Concat(addOrUpdateUserList.Select(e => e.User.Id)).ToHashSet();
            var removeDeptSet = collection.Where(e => e.Type == OrgUnitType.Dept && e.State == DataRowState.Deleted)
                .Select(e => e.Department.Id).Where(e => !limitset.Contains(e)).ToHashSet();
            var removeUserSet = collection.Where(e => e.Type == OrgUnitType.User && e.State == DataRowState.Deleted)
                .Select(e => e.User.Id).Where(e => !limitset.Contains(e)).ToHashSet();

            // A claim is obsolete when its user is unknown or not synced; for a synced user, it is
            // obsolete only when this run queued a new claim for that user, which replaces the old
            // one.
            bool isObsoleteClaim(int userId) {
                if (userDictionary.TryGetValue(userId, out var user) && user.Source != 3)
                    return true;
                if (userDictionary.ContainsKey(userId))
                    return addUserClaims.Any(e => e.UserId == userId);
                return true;
            }

            // Links to removed departments are dropped before the departments themselves.
            foreach (var e in userDeptMapping.Where(e => removeDeptSet.Contains(e.Value.DeptId)))
                this.Remove(e.Value);
            foreach (var e in deptDictionary.Where(e => removeDeptSet.Contains(e.Key)))
                this.Remove(e.Value);
            // Users are soft-deleted: each is attached, and only IsDeleted is flagged, so no other
            // column is written.
            foreach (var e in userDictionary.Where(e => removeUserSet.Contains(e.Key))) {
                e.Value.IsDeleted = true;
                dbcontext.Attach(e.Value).Property(t => t.IsDeleted).IsModified = true;
            }
            foreach (var e in idtUserClaims.Where(e => isObsoleteClaim(e.Value.UserId)))
                this.Remove(e.Value);

            // All changes are saved by a single SaveChangesAsync; if that call throws, disposing
            // the uncommitted transaction rolls it back.
            using (var trans = await dbcontext.Database.BeginTransactionAsync(cancellationToken)) {
                // New rows are inserted, and UpdateRange marks every property of the updated rows
                // as modified.
                dbcontext.AddRange(addDeptList.Select(e => e.Department));
                dbcontext.UpdateRange(updateDeptList.Select(e => e.Department));
                dbcontext.AddRange(addUserList.Select(e => e.User));
                dbcontext.UpdateRange(updateUserList.Select(e => e.User));

                if (addUserOrgs.Count > 0) {
                    // Link and claim rows get their ids only now, right before they are added.
                    var generator = this.AllocateGenerator<int>();
                    addUserOrgs.ForEach(e => e.Id = generator.Next());
                    dbcontext.AddRange(addUserOrgs);
                }

                if (addUserClaims.Count > 0) {
                    var generator = this.AllocateGenerator<int>();
                    addUserClaims.ForEach(e => e.Id = generator.Next());
                    dbcontext.AddRange(addUserClaims);
                }

                await dbcontext.SaveChangesAsync(cancellationToken);
                await trans.CommitAsync(cancellationToken);
            }

            // The result always holds three nulls; any failure surfaces as an exception instead.
            return new Tuple<object, string, string>(null, null, null);
        }

    }
}
