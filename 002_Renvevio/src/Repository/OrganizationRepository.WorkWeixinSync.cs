/*
 * Mirrors a Work WeChat organization into the local user and department tables. SyncWorkWeixin
 * fetches departments, users and each user's open id through a Refit client, builds a unit tree,
 * and loads the stored users, departments, user-department links and open-id claims into the
 * per-run fields. Four passes of VisitUnitTree then run in a set order over the tree: match or
 * mark new, assign ids and claims, link parents, and collect rows for export. Between the third
 * and fourth passes, unmatched records are removed or soft-deleted. The result is a tuple of
 * add/update/delete counts, an error text and the CSV link.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Zennemex.Renvevio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Refit;
using Zennemex.Renvevio.Sql;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public async Task<Tuple<dynamic, string, string>> SyncWorkWeixin(UserContext profile, Renvevio.Request.DepartmentSyncRequest request)
        {
            // All counts start at zero, so a part turned off by SyncDept or SyncUser reports
            // zeros.
            var reply = new JObject
            {
                ["user"] = new JObject { ["add"] = 0, ["update"] = 0, ["delete"] = 0, },
                ["dept"] = new JObject { ["add"] = 0, ["update"] = 0, ["delete"] = 0, }
            };
            string info = null;
            OrgUnit treeRoot = null;
            try
            {
                // Any exception from here to the end of the try block leaves treeRoot null, and
                // the method returns the "failed" reply without touching the database.
                var client = RestService.For<IWorkWeiXin>(request.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
                var hrviewlist = new List<DepartmentEntity>();
                var userviewlist = new List<UserEntity>();
                var json_obj = await client.GetDepartmentListAsync(request.AccessToken, request.Root);
                if (json_obj.TryGetValue("department", out var json_dept))
                {
                    foreach (var jdept in json_dept)
                    {
                        int _id = jdept.Value<int>("id");
                        string _name = jdept.Value<string>("name");
                        int _parentId = jdept.Value<int>("parentid");
                        int _order = jdept.Value<int>("order");
                        var entity = new DepartmentEntity
                        {
                            State = true,
                            Unit = false,
                            WorkWeChatId = _id.ToString(),
                            Name = _name,
                            Seq = _order,
                        };
                        // The parent is not resolved here; the remote parent id travels with the
                        // entity under this key.
                        entity["open.parent.id"] = _parentId.ToString();
                        hrviewlist.Add(entity);
                    }
                }
                // int.Parse throws on a non-numeric Root, and that exception is caught below like
                // any fetch error.
                json_obj = await client.GetUserListAsync(request.AccessToken, int.Parse(request.Root), 1);
                if (json_obj.TryGetValue("userlist", out var json_user))
                {
                    foreach (var juser in json_user)
                    {
                        string _userid = juser.Value<string>("userid");
                        var model = new WorkWeiXinId { UserId = _userid };
                        // One request per listed user; json_obj is reused and overwritten each
                        // time.
                        json_obj = await client.GetOpenIdAsync(request.AccessToken, model);
                        // A user with no openid in the reply is skipped and never enters the tree,
                        // so it is neither added nor counted as present.
                        if (json_obj.TryGetValue("openid", out var open))
                        {
                            string _openid = open.Value<string>();
                            string _name = juser.Value<string>("name");
                            // Only the first department of the user is kept; an empty department
                            // array makes First() throw and fails the whole sync.
                            var _department = juser.Value<JArray>("department").ToObject<List<int>>().First();
                            var entity = new UserEntity
                            {
                                Name = _name,
                                LoginName = _userid,
                                Email = juser.Value<string>("email"),
                                Mobile = juser.Value<string>("mobile"),
                                Password = string.Empty,
                                State = true,
                                IsDeleted = false,
                            };
                            entity["open.id"] = _openid;
                            entity["open.parent.id"] = _department.ToString();
                            userviewlist.Add(entity);
                        }
                    }
                }
                treeRoot = CreateUnitTree(request.Root, hrviewlist, userviewlist);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller sees just the generic failure text.
                _logger.LogError("get workweixin data error ," + ex.Message);
            }
            if (treeRoot == null)
            {
                info = "Get organization info failed";
                return Tuple.Create<dynamic, string, string>(reply, info, null);
            }
            // IgnoreQueryFilters also loads soft-deleted users, so one matched again by open id or
            // login name is revived in UpdateUnitState.
            var userDictionary = await EntityQuery<UserEntity>(false).IgnoreQueryFilters().ToDictionaryAsync(e => e.Id, e => e);
            this.userDictionary = userDictionary;
            var departmentDictionary = await EntityQuery<DepartmentEntity>(false).ToDictionaryAsync(e => e.Id, e => e);
            // Keyed by UserId, so each user has at most one department link; duplicate UserIds
            // make ToDictionaryAsync throw outside the try block.
            var userDepartmentMapping = await EntityQuery<UserOrgEntity>(false).ToDictionaryAsync(e => e.UserId, e => e);
            this.userDeptMapping = userDepartmentMapping;
            // Keyed by claim Id; the claim rows are kept here for the removal step near the end.
            var userOpenMapping = await EntityQuery<IdentityUserClaimEntity>(false).Where(e => e.ClaimType == "work_wechat_open_id").ToDictionaryAsync(e => e.Id, e => e);
            this.userOpenMapping = new Dictionary<string, UserEntity>();
            foreach (var open in userOpenMapping)
            {
                if (userDictionary.TryGetValue(open.Value.UserId, out var user))
                {
                    // TryAdd keeps the first claim seen for an open id, and claims whose user is
                    // not loaded are dropped.
                    this.userOpenMapping.TryAdd(open.Value.ClaimValue, user);
                }
            }
            this.userLoginMapping = new Dictionary<string, UserEntity>();
            foreach (var user in userDictionary)
            {
                // When login names repeat, the first user seen wins the match.
                this.userLoginMapping.TryAdd(user.Value.LoginName, user.Value);
            }
            // Case-insensitive, so WorkWeChatIds that differ only in case make ToDictionary throw.
            this.deptOpenMapping = departmentDictionary.Values
                .Where(e => !string.IsNullOrEmpty(e.WorkWeChatId))
                .ToDictionary(e => e.WorkWeChatId, e => e, StringComparer.OrdinalIgnoreCase);
            // Per-run fields are reset before every pass, since each pass reads and fills them.
            creator = profile.Id;
            createTime = DateTime.Now;
            dbcontext = DbContextProvider.Context;
            addUserList = new List<OrgUnit>();
            addDeptList = new List<OrgUnit>();
            addUserOrgs = new List<UserOrgEntity>();
            addUserClaims = new List<IdentityUserClaimEntity>();
            updateUserList = new List<OrgUnit>();
            updateDeptList = new List<OrgUnit>();
            _logger.LogInformation("VisitUnitTree:update unit state and grouping units");
            VisitUnitTree(treeRoot, UpdateUnitState);
            // The generators are created only after the first pass, because the number of new
            // users and departments is known only then.
            userSeq = CreateGenerator<UserEntity>(addUserList.Count + 1);
            deptSeq = CreateGenerator<DepartmentEntity>(addDeptList.Count + 1);
            _logger.LogInformation("VisitUnitTree:update unit property and create new user ldap claim");
            // Ids must be final before the relation pass, because DeptPath and user links use
            // them.
            VisitUnitTree(treeRoot, UpdateUnitProperty);
            _logger.LogInformation("VisitUnitTree:update department-department, add user-department relation");
            VisitUnitTree(treeRoot, (parent, unit, level) => UpdateUnitRelation(request, parent, unit));
            collection = new List<OrgUnit>();
            limitset = this.userOpenMapping.Values.Select(e => e.Id).ToHashSet();
            var limitsetUser = userDictionary.Keys.Where(e => (e > 0 || e <= max_local_user) && !limitset.Contains(e)).ToHashSet();
            limitsetUser.Add(creator); //ensure creator in list
            // The scratch set now holds the users matched in this run; users with an open-id claim
            // but no match are removed.
            limitset = updateUserList.Select(e => e.User.Id).ToHashSet();
            removeUserSet = this.userOpenMapping.Values.Select(e => e.Id).Where(e => !limitset.Contains(e)).ToHashSet();
            // Any stored department that did not match a remote one is a removal candidate.
            limitset = updateDeptList.Select(e => e.Department.Id).ToHashSet();
            removeDeptSet = departmentDictionary.Keys.Where(e => !limitset.Contains(e)).ToHashSet();
            // remove creator from user-list
            removeUserSet.Remove(creator);
            // Negative ids, such as the company department -1, are never removed.
            removeDeptSet.RemoveWhere(e => e < 0);
            if (request.SyncDept)
            {
                // add department
                AddRange(addDeptList.Select(e => e.Department));
                // update department
                UpdateRange(updateDeptList.Select(e => e.Department));
                // remove department
                if (removeDeptSet.Any())
                {
                    // update user -> department relation
                    foreach (var kv in userDeptMapping.Where(e => removeDeptSet.Contains(e.Value.DeptId)))
                    {
                        // Links to removed departments are moved to -1, and only the DeptId column
                        // is marked modified.
                        var entity = kv.Value;
                        entity.DeptId = -1;
                        dbcontext.Entry(entity).Property(e => e.DeptId).IsModified = true;
                    }
                    // remove department
                    collection.AddRange(departmentDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value).Select(e => new OrgUnit(e.Id, e, null) { State = DataRowState.Deleted, }));
                    RemoveRange(departmentDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value));
                    // Projects to entities that carry only the key, enough for RemoveRange to
                    // delete permissions sharing an id with a removed department.
                    var permissions = EntityQuery<PermissionEntity>(true).Where(e => removeDeptSet.Contains(e.Id)).Select(e => new PermissionEntity { Id = e.Id, });
                    RemoveRange(permissions);
                }
                if (limitsetUser.Any())
                {
                    foreach (var userId in limitsetUser)
                    {
                        // Same rule applied to the users without an open-id claim, plus the
                        // creator: a link still pointing at a removed department falls back to -1.
                        if (userDeptMapping.TryGetValue(userId, out var mapping) && mapping.DeptId != -1 && removeDeptSet.Contains(mapping.DeptId))
                        {
                            mapping.DeptId = -1;
                            dbcontext.Entry(mapping).Property(e => e.DeptId).IsModified = true;
                        }
                    }
                }
                reply["dept"]["add"] = addDeptList.Count;
                reply["dept"]["update"] = updateDeptList.Count;
                // Counts removed departments present in the loaded dictionary.
                reply["dept"]["delete"] = departmentDictionary.Count(e => removeDeptSet.Contains(e.Key));
            }
            if (request.SyncUser)
            {
                if (addUserOrgs.Any())
                {
                    // User-department links and claims get ids only here, because they are created
                    // in the later passes, after the user and department generators ran.
                    var generator = CreateGenerator<UserOrgEntity>(addUserOrgs.Count);
                    addUserOrgs.ForEach(e => e.Id = generator.Next());
                    AddRange(addUserOrgs);
                }
                if (addUserClaims.Any())
                {
                    var generator = CreateGenerator<IdentityUserClaimEntity>(addUserClaims.Count);
                    addUserClaims.ForEach(e => e.Id = generator.Next());
                    AddRange(addUserClaims);
                }
                AddRange(addUserList.Select(e => e.User));
                foreach (var kv in updateUserList)
                {
                    // Update returns the entry, so single columns can be left out of the update
                    // afterwards.
                    var e = Update(kv.User);
                    //update wechat should skip signature and password modification
                    e.Property(e => e.Avatar).IsModified = false;
                    e.Property(e => e.Signature).IsModified = false;
                    // A stored non-empty password is left unchanged; only an empty one stays
                    // marked for update.
                    if (!string.IsNullOrEmpty(kv.User.Password))
                        e.Property(e => e.Password).IsModified = false;
                }
                // Deletes the stored open-id claims whose user is in limitsetUser.
                RemoveRange(userOpenMapping.Where(e => limitsetUser.Contains(e.Value.UserId)).Select(e => e.Value));
                int uc = 0;
                if (removeUserSet.Any())
                {
                    //remove user
                    foreach (var kv in userDictionary.Where(e => removeUserSet.Contains(e.Key)))
                    {
                        var entity = kv.Value;
                        // Users are soft-deleted by flag, and only IsDeleted is written.
                        entity.IsDeleted = true;
                        dbcontext.Entry(entity).Property(e => e.IsDeleted).IsModified = true;
                        // Deleted users are added to the export with state Deleted, ahead of the
                        // added and updated rows collected later.
                        collection.Add(new OrgUnit(entity.Id, null, entity) { State = DataRowState.Deleted, });
                        uc++;
                    }
                }
                reply["user"]["add"] = addUserList.Count;
                reply["user"]["update"] = updateUserList.Count;
                reply["user"]["delete"] = uc;
            }
            _logger.LogInformation("VisitUnitTree:export to csv");
            // Added and updated units are exported even when SyncDept or SyncUser is off; deleted
            // rows appear only for the enabled parts.
            VisitUnitTree(treeRoot, ExportToCsv);
            var link = await ExportToCsvAsync(collection);
            // info stays null on success, so the caller can tell failure by a non-null message.
            return Tuple.Create<dynamic, string, string>(reply, info, link);
        }

        // Per-run state of SyncWorkWeixin, read by the tree passes below (the repository is scoped,
        // one per request).
        // inferred: ids above 0 or at most 0 are every id, so every local user without an open id
        // claim is checked, as the LDAP and DingTalk syncs do.
        private const int max_local_user = 0;
        /// <summary>
        /// The stored users by id, including soft-deleted ones; the tree passes read the lookups
        /// below, built from it.
        /// </summary>
        private Dictionary<int, UserEntity> userDictionary;
        private Dictionary<int, UserOrgEntity> userDeptMapping;
        /// <summary>
        /// Maps an open-id claim value to the stored user it belongs to.
        /// </summary>
        private Dictionary<string, UserEntity> userOpenMapping;
        private Dictionary<string, UserEntity> userLoginMapping;
        private Dictionary<string, DepartmentEntity> deptOpenMapping;
        private int creator;
        private DateTime createTime;
        private DbContext dbcontext;
        /// <summary>
        /// collection gathers the rows for the CSV export: deleted rows first, then added and
        /// modified units from the last pass.
        /// </summary>
        private List<OrgUnit> addUserList, addDeptList, updateUserList, updateDeptList, collection;
        private List<UserOrgEntity> addUserOrgs;
        private List<IdentityUserClaimEntity> addUserClaims;
        private IValueGenerator<int> userSeq, deptSeq;
        /// <summary>
        /// limitset is a scratch set, refilled three times in SyncWorkWeixin.
        /// </summary>
        private HashSet<int> limitset, removeUserSet, removeDeptSet;

        /// <summary>
        /// First pass: a user matched by open id or login name, or a department matched by its
        /// WorkWeChatId, takes the stored row and is an update; anything else but the root is new.
        /// </summary>
        private void UpdateUnitState(OrgUnit unit)
        {
            if (unit.User != null)
            {
                // An open-id match is tried before a login-name match, so a user renamed remotely
                // still pairs by open id.
                if (userOpenMapping.TryGetValue(unit.GetObjectGuid(), out var user) || userLoginMapping.TryGetValue(unit.User.LoginName, out user))
                {
                    user.State = true;
                    user.IsDeleted = false;
                    // Only the name is copied from the remote user; email and mobile of a stored
                    // user stay as stored.
                    user.Name = unit.User.Name;
                    // The unit now holds the tracked stored entity, so later passes and Update
                    // change that row instead of a new one.
                    unit.User = user;
                    unit.State = DataRowState.Modified;
                    updateUserList.Add(unit);
                }
                else
                {
                    unit.State = DataRowState.Added;
                    addUserList.Add(unit);
                }
            }
            else if (unit.Department != null)
            {
                // A null WorkWeChatId falls back to an empty key, because a null key would make
                // the lookup throw.
                if (deptOpenMapping.TryGetValue(unit.Department.WorkWeChatId ?? string.Empty, out var dept))
                {
                    dept.State = true;
                    dept.Name = unit.Department.Name;
                    unit.Department = dept;
                    unit.State = DataRowState.Modified;
                    updateDeptList.Add(unit);
                }
                else if (unit.Department.Id < 0)
                {
                    // The tree root is pinned to the company department (-1), which stays and is
                    // updated, as the other syncs treat a negative id.
                    unit.State = DataRowState.Modified;
                    updateDeptList.Add(unit);
                }
                else
                {
                    unit.State = DataRowState.Added;
                    addDeptList.Add(unit);
                }
            }
        }

        /// <summary>
        /// Second pass: new users and departments take their ids, and each new user an open id
        /// claim.
        /// </summary>
        private void UpdateUnitProperty(OrgUnit unit)
        {
            // Units matched in the first pass keep their stored ids and creation data.
            if (unit.State != DataRowState.Added)
                return;
            if (unit.User != null)
            {
                unit.User.Id = userSeq.Next();
                unit.User.Avatar = unit.User.Avatar ?? "default";
                unit.User.CreateUser = creator;
                unit.User.CreateDate = createTime;
                // The claim ties the new user to its open id so the next sync matches it; the
                // claim's own Id is assigned later.
                addUserClaims.Add(new IdentityUserClaimEntity { UserId = unit.User.Id, ClaimType = "work_wechat_open_id", ClaimValue = unit.GetObjectGuid() });
            }
            else if (unit.Department != null)
            {
                unit.Department.Id = deptSeq.Next();
                // A fresh GUID fills the Code only when none is set.
                unit.Department.Code = unit.Department.Code ?? Guid.NewGuid().ToString();
                unit.Department.CreateUser = creator;
                unit.Department.CreateDate = createTime;
            }
        }

        /// <summary>
        /// Third pass, once every id is final: a department hangs under its parent department
        /// (FullName and DeptPath follow it), a user gets or moves its department link.
        /// </summary>
        private void UpdateUnitRelation(Renvevio.Request.DepartmentSyncRequest request, OrgUnit parent, OrgUnit unit)
        {
            // The root has no parent and users never act as parents, so the root's own ParentId,
            // FullName and DeptPath are left as they are.
            if (parent?.Department == null)
                return;
            if (unit.Department != null)
            {
                unit.Department.ParentId = parent.Department.Id;
                // With parent FullName "A" and name "B" the result is "A/B"; the parent must be
                // handled first, or its path is not final yet.
                unit.Department.FullName = parent.Department.FullName + '/' + unit.Department.Name;
                // With parent DeptPath "/1/" and id 5 the path becomes "/1/5/".
                unit.Department.DeptPath = parent.Department.DeptPath + unit.Department.Id + '/';
            }
            else if (unit.User != null)
            {
                if (userDeptMapping.TryGetValue(unit.User.Id, out var userOrg))
                {
                    if (userOrg.DeptId != parent.Department.Id)
                    {
                        userOrg.DeptId = parent.Department.Id;
                        dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                    }
                }
                else if (!addUserOrgs.Any(e => e.UserId == unit.User.Id))
                {
                    addUserOrgs.Add(new UserOrgEntity { UserId = unit.User.Id, DeptId = parent.Department.Id, CreateUser = creator, CreateDate = createTime });
                }
            }
        }

        /// <summary>
        /// Last pass: the added and updated units go into the CSV export.
        /// </summary>
        private void ExportToCsv(OrgUnit unit)
        {
            // Units left with any other state, such as deleted ones already in collection, are not
            // added again.
            if (unit.State == DataRowState.Added || unit.State == DataRowState.Modified)
                collection.Add(unit);
        }
    }
}
