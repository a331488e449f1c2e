/*
 * Fetches an organization tree from the DingTalk API and reconciles it with stored departments,
 * users, user-department links and DingTalk open-id claims. Departments and users are read page by
 * page and built into a unit tree. The tree is then walked three times: first to sort units into
 * add and update groups, then to give out new ids and claims, then to set parent links. Stored
 * records missing from the fetched tree are queued for removal or soft deletion, and the request's
 * SyncDept and SyncUser flags decide which of these steps run. Every touched unit, deleted ones
 * included, is exported to a CSV whose path is returned with the counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Newtonsoft.Json.Linq;
using Refit;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        /// <summary>
        /// Returns three values: the count object, a message that is null on success, and the CSV
        /// path, which is null when the tree could not be fetched.
        /// </summary>
        public async Task<Tuple<object, string, string>> SyncUserDataAsync(Renvevio.Request.DepartmentSyncRequest request, UserContext profile)
        {
            string message = default;

            // The counts start at zero, so a failed fetch still returns a complete object. Each
            // section is filled in only when its sync flag is set.
            JObject result = new JObject
            {
                ["user"] = new JObject { ["add"] = 0, ["update"] = 0, ["delete"] = 0 },
                ["dept"] = new JObject { ["add"] = 0, ["update"] = 0, ["delete"] = 0 }
            };

            OrgUnit tree = null;

            try
            {
                IDingTalkApi dapi = RestService.For<IDingTalkApi>(request.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));

                List<DepartmentEntity> departments = new(500);
                List<UserEntity> users = new(10000);

                // An empty root falls back to department "1". That same value is later passed to
                // CreateDingTalkUnitTree as the tree's root.
                if (string.IsNullOrEmpty(request.Root))
                    request.Root = "1";

                JObject org = await dapi.GetDepartmentAsync(request.AccessToken, request.Root);

                int id = org.Value<int>("id");

                string name = org.Value<string>("name");

                int parentId = org.Value<int>("parentid");

                // Only the root department is marked as a unit. Its DingTalk parent id is kept in
                // the "open.parent.id" slot, just as it is for the listed departments, for
                // building the tree.
                DepartmentEntity department = new()
                {
                    State = true,
                    Unit = true,
                    DingTalkId = id.ToString(),
                    Name = name
                };

                department["open.parent.id"] = parentId.ToString();

                departments.Add(department);

                // Each entry in the "department" array becomes a department with Unit false, and
                // its numeric DingTalk id is stored as a string.
                JObject depts = await dapi.GetDepartmentListAsync(request.AccessToken, request.Root, true);

                if (depts.TryGetValue("department", out JToken dtks))
                {
                    foreach (JToken dept in dtks)
                    {
                        int deptId = dept.Value<int>("id");

                        string deptName = dept.Value<string>("name");

                        int deptParentId = dept.Value<int>("parentid");

                        DepartmentEntity dpt = new()
                        {
                            State = true,
                            Unit = false,
                            DingTalkId = deptId.ToString(),
                            Name = deptName
                        };

                        dpt["open.parent.id"] = deptParentId.ToString();

                        departments.Add(dpt);
                    }
                }

                foreach (DepartmentEntity dept in departments)
                {
                    // Users are read 100 at a time for each department, and the offset moves by
                    // the page size until a reply has no true "hasMore". For example, if the third
                    // reply reports hasMore false, pages at offsets 0, 100 and 200 are read.
                    int offset = 0;

                    int size = 100;

                    bool hasMore = true;

                    while (hasMore)
                    {
                        JObject users2 = await dapi.GetUserlistAsync(request.AccessToken, int.Parse(dept.DingTalkId), offset, size);

                        if (users2.TryGetValue("userlist", out JToken dus))
                        {
                            foreach (JToken uus in dus)
                            {
                                // The DingTalk userid becomes both the login name and "open.id". A
                                // user listed under several departments is added once for each
                                // department.
                                string openId = uus.Value<string>("userid");

                                string uname = uus.Value<string>("name");

                                string parentOpenId = dept.DingTalkId;

                                UserEntity user = new()
                                {
                                    Name = uname,
                                    LoginName = openId,
                                    Email = uus.Value<string>("email"),
                                    Mobile = uus.Value<string>("mobile"),
                                    Password = string.Empty,
                                    State = true,
                                    IsDeleted = false
                                };

                                user["open.id"] = openId;

                                user["open.parent.id"] = parentOpenId;

                                users.Add(user);
                            }
                        }

                        hasMore = users2.TryGetValue("hasMore", out JToken has) && has.Value<bool>();

                        offset = offset + size;
                    }
                }

                tree = CreateDingTalkUnitTree(request.Root, departments, users);
            }
            catch (Exception exc)
            {
                _logger.LogError("get dingtalk data error ," + exc.Message);
            }

            if (tree == null)
            {
                message = "Get organization info failed";

                return Tuple.Create((object)result, message, (string)null);
            }

            // The user snapshot ignores global query filters, so rows those filters would hide can
            // still be matched here.
            Dictionary<int, UserEntity> userDictionary = await EntityQuery<UserEntity>(false).IgnoreQueryFilters().ToDictionaryAsync(e => e.Id, e => e);

            Dictionary<int, DepartmentEntity> deptDictionary = await EntityQuery<DepartmentEntity>(false).ToDictionaryAsync(e => e.Id, e => e);

            // ToDictionaryAsync throws on a repeated key, so two link rows for one user stop the
            // sync at this point.
            Dictionary<int, UserOrgEntity> userDeptMapping = await EntityQuery<UserOrgEntity>(false).ToDictionaryAsync(e => e.UserId, e => e);

            Dictionary<int, IdentityUserClaimEntity> claims = await EntityQuery<IdentityUserClaimEntity>(false).Where(e => e.ClaimType == "ding_talk_open_id").ToDictionaryAsync(e => e.Id, e => e);

            Dictionary<string, UserEntity> userOpenMapping = new();

            // Maps each claim's open id to its user. TryAdd keeps the first user when two claims
            // share a value, and claims whose user is not in the snapshot are skipped.
            foreach (KeyValuePair<int, IdentityUserClaimEntity> pair in claims)
            {
                if (userDictionary.TryGetValue(pair.Value.UserId, out UserEntity owner))
                {
                    userOpenMapping.TryAdd(pair.Value.ClaimValue, owner);
                }
            }

            Dictionary<string, UserEntity> userLoginMapping = new();

            // The first walk matches users on login name, which for fetched users is the DingTalk
            // userid. When a login name repeats, the first stored user wins.
            foreach (KeyValuePair<int, UserEntity> pair in userDictionary)
            {
                userLoginMapping.TryAdd(pair.Value.LoginName, pair.Value);
            }

            // DingTalk ids are compared case-insensitively, and ToDictionary throws if two stored
            // departments share one.
            Dictionary<string, DepartmentEntity> deptOpenMapping = deptDictionary.Values.Where(e => !string.IsNullOrEmpty(e.DingTalkId)).ToDictionary(e => e.DingTalkId, e => e, StringComparer.OrdinalIgnoreCase);

            int creator = profile.Id;

            DateTime createTime = DateTime.Now;

            var dbcontext = DbContextProvider.Context;

            List<OrgUnit> addUserList = new();

            List<OrgUnit> addDeptList = new();

            List<UserOrgEntity> addUserOrgs = new();

            List<IdentityUserClaimEntity> addUserClaims = new();

            List<OrgUnit> updateUserList = new();

            List<OrgUnit> updateDeptList = new();

            _logger.LogInformation("VisitUnitTree:update unit state and grouping units");

            VisitUnitTree(tree, obj =>
            {
                // The audit fields are set on the fetched entity before matching. A matched unit
                // then swaps in the stored entity, so those fields stay only on new users. The
                // stored row takes the fetched name, email and mobile and is made active and not
                // deleted.
                if (obj.User != null)
                {
                    obj.User.CreateUser = creator;

                    obj.User.CreateDate = createTime;

                    obj.User.ModifyTime = createTime;

                    if (userLoginMapping.TryGetValue(obj.User.LoginName, out UserEntity user))
                    {
                        user.Name = obj.User.Name;

                        user.Email = obj.User.Email;

                        user.Mobile = obj.User.Mobile;

                        obj.User = user;

                        obj.User.State = true;

                        obj.User.IsDeleted = false;

                        updateUserList.Add(obj);
                    }
                    else
                    {
                        addUserList.Add(obj);
                    }
                }
                else if (obj.Department != null)
                {
                    obj.Department.CreateUser = creator;

                    obj.Department.CreateDate = createTime;

                    obj.Department.UpdateTime = createTime;

                    // A matched department keeps its stored entity and id, and only its name and
                    // state change.
                    if (deptOpenMapping.TryGetValue(obj.Department.DingTalkId, out DepartmentEntity department))
                    {
                        department.Name = obj.Department.Name;

                        obj.Department = department;

                        obj.Department.State = true;

                        updateDeptList.Add(obj);
                    }
                    else
                    {
                        addDeptList.Add(obj);
                    }
                }
            });

            // The generators are created from the number of new units, and every later Next call
            // in the second walk draws from them.
            IValueGenerator<int> userSeq = CreateGenerator<UserEntity>(addUserList.Count + 1);

            IValueGenerator<int> deptSeq = CreateGenerator<DepartmentEntity>(addDeptList.Count + 1);

            _logger.LogInformation("VisitUnitTree:update unit property and create new user ldap claim");

            VisitUnitTree(tree, obj =>
            {
                // An Id of 0 marks a fetched user that found no stored match in the first walk.
                // Only these users get a new id and a "ding_talk_open_id" claim that holds the
                // login name.
                if (obj.User != null && obj.User.Id == 0)
                {
                    obj.User.Id = userSeq.Next();

                    addUserClaims.Add(new IdentityUserClaimEntity
                    {
                        UserId = obj.User.Id,
                        ClaimType = "ding_talk_open_id",
                        ClaimValue = obj.User.LoginName
                    });
                }
                else if (obj.Department != null)
                {
                    if (obj.Department.Id == 0)
                        obj.Department.Id = deptSeq.Next();
                }
            });

            _logger.LogInformation("VisitUnitTree:update department-department, add user-department relation");

            // Units whose parent is missing or is not a department, such as the root, are skipped.
            VisitUnitTree(tree, (parent, self, _) =>
            {
                if (parent == null || parent.Department == null) return;

                if (self.Department != null)
                {
                    self.Department.ParentId = parent.Department.Id;
                }
                else if (self.User != null)
                {
                    // An existing link moves only when its department differs and either
                    // departments are being synced or the target department is already stored. A
                    // user with no link gets one new link, and later appearances of that user
                    // under other departments add none.
                    if (userDeptMapping.TryGetValue(self.User.Id, out UserOrgEntity userOrg))
                    {
                        // Without the department sync a new department is never inserted, so the link stays.
                        if (userOrg.DeptId != parent.Department.Id && (request.SyncDept || deptDictionary.ContainsKey(parent.Department.Id)))
                        {
                            userOrg.DeptId = parent.Department.Id;

                            dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                        }
                    }
                    else if (!addUserOrgs.Any(e => e.UserId == self.User.Id))
                    {
                        addUserOrgs.Add(new UserOrgEntity
                        {
                            UserId = self.User.Id,
                            DeptId = parent.Department.Id
                        });
                    }
                }
            });

            List<OrgUnit> collection = new List<OrgUnit>();

            // limitset is reused three times. Here it holds users with a DingTalk claim, so
            // localUsers are the stored users without one, plus the creator.
            HashSet<int> limitset = userOpenMapping.Values.Select(e => e.Id).ToHashSet();

            HashSet<int> localUsers = userDictionary.Keys.Where(e => !limitset.Contains(e)).ToHashSet();

            localUsers.Add(creator);

            // Claimed users that were not matched in this run are to be removed. For example,
            // claimed users 4 and 7 with only 4 updated give removeUserSet {7}.
            limitset = updateUserList.Select(e => e.User.Id).ToHashSet();

            HashSet<int> removeUserSet = userOpenMapping.Values.Select(e => e.Id).Where(e => !limitset.Contains(e)).ToHashSet();

            // Stored departments that were not matched are to be removed, and negative ids are
            // taken out below. For example, stored 1, 2, 3 and -1 with 1 and 2 matched leave {3}.
            limitset = updateDeptList.Select(e => e.Department.Id).ToHashSet();

            HashSet<int> removeDeptSet = deptDictionary.Keys.Where(e => !limitset.Contains(e)).ToHashSet();

            // The running user is never removed.
            removeUserSet.Remove(creator);

            removeDeptSet.RemoveWhere(e => e < 0);

            if (request.SyncDept)
            {
                AddRange(addDeptList.Select(e => e.Department));

                UpdateRange(updateDeptList.Select(e => e.Department));

                if (removeDeptSet.Any())
                {
                    // Links into removed departments are pointed at -1, and only their DeptId
                    // column is flagged as modified.
                    foreach (KeyValuePair<int, UserOrgEntity> pair in userDeptMapping.Where(e => removeDeptSet.Contains(e.Value.DeptId)))
                    {
                        UserOrgEntity userOrg = pair.Value;

                        userOrg.DeptId = -1;

                        dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                    }

                    // Removed departments are recorded as Deleted units for the CSV before they
                    // are queued for removal.
                    collection.AddRange(deptDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value).Select(e => new OrgUnit(e.Id, e, null) { State = DataRowState.Deleted }));

                    RemoveRange(deptDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value));

                    // Permissions whose id equals a removed department's id are removed through
                    // stubs that carry only the Id.
                    IQueryable<PermissionEntity> permissions = EntityQuery<PermissionEntity>(true).Where(e => removeDeptSet.Contains(e.Id)).Select(e => new PermissionEntity { Id = e.Id });

                    RemoveRange(permissions);
                }

                if (localUsers.Any())
                {
                    foreach (int userId in localUsers)
                    {
                        // Local users get the same -1 reset, which is skipped when their link
                        // already points at -1.
                        if (userDeptMapping.TryGetValue(userId, out UserOrgEntity userOrg) && userOrg.DeptId != -1 && removeDeptSet.Contains(userOrg.DeptId))
                        {
                            userOrg.DeptId = -1;

                            dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                        }
                    }
                }

                result["dept"]["add"] = addDeptList.Count;
                result["dept"]["update"] = updateDeptList.Count;
                result["dept"]["delete"] = deptDictionary.Count(e => removeDeptSet.Contains(e.Key));
            }

            if (request.SyncUser)
            {
                if (addUserOrgs.Any())
                {
                    // Without the department sync, new departments are never added, so links to
                    // them are pointed at -1.
                    if (!request.SyncDept)
                    {
                        HashSet<int> newDeptIds = addDeptList.Select(d => d.Department.Id).ToHashSet();

                        addUserOrgs.ForEach(e => { if (newDeptIds.Contains(e.DeptId)) e.DeptId = -1; });
                    }

                    // Link ids are assigned here, after every user and department id is final.
                    IValueGenerator<int> generator = CreateGenerator<UserOrgEntity>(addUserOrgs.Count);

                    addUserOrgs.ForEach(e => e.Id = generator.Next());

                    AddRange(addUserOrgs);
                }

                if (addUserClaims.Any())
                {
                    IValueGenerator<int> generator = CreateGenerator<IdentityUserClaimEntity>(addUserClaims.Count);

                    addUserClaims.ForEach(e => e.Id = generator.Next());

                    AddRange(addUserClaims);
                }

                AddRange(addUserList.Select(e => e.User));

                foreach (OrgUnit uinfo in updateUserList)
                {
                    // Updated users keep their stored Avatar and Signature. A non-empty Password
                    // is also left out of the update.
                    var trace = Update(uinfo.User);

                    trace.Property(e => e.Avatar).IsModified = false;

                    trace.Property(e => e.Signature).IsModified = false;

                    if (!string.IsNullOrEmpty(uinfo.User.Password))
                    {
                        trace.Property(e => e.Password).IsModified = false;
                    }
                }

                // Removed users lose their DingTalk claims and are soft-deleted by flagging only
                // IsDeleted. Each one is also recorded as a Deleted unit for the CSV.
                RemoveRange(claims.Where(e => removeUserSet.Contains(e.Value.UserId)).Select(e => e.Value));

                int deleteUser = 0;

                if (removeUserSet.Any())
                {
                    foreach (KeyValuePair<int, UserEntity> pair in userDictionary.Where(e => removeUserSet.Contains(e.Key)))
                    {
                        var key = pair.Value;

                        key.IsDeleted = true;

                        dbcontext.Entry(key).Property(e => e.IsDeleted).IsModified = true;

                        collection.Add(new OrgUnit(key.Id, null, key) { State = DataRowState.Deleted });

                        deleteUser++;
                    }
                }

                result["user"]["add"] = addUserList.Count;
                result["user"]["update"] = updateUserList.Count;
                result["user"]["delete"] = deleteUser;
            }

            _logger.LogInformation("VisitUnitTree:export to csv");

            // The whole fetched tree is added after the deleted units, so the CSV lists both.
            VisitUnitTree(tree, obj => collection.Add(obj));

            string path = await ExportToCsvAsync(collection);

            return Tuple.Create((object)result, message, path);
        }
    }
}
