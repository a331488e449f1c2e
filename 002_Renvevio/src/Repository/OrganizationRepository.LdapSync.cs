/*
 * Reads an organizational-unit tree from an LDAP directory and reconciles it with the stored
 * users, departments, user-department rows and ldap_id claims. Upsync first builds the tree. It
 * then loads the tables into dictionaries keyed by id, directory GUID or login name, and walks the
 * tree four times in a fixed order: classify units as added or modified, assign ids and
 * properties, link parents and users to departments, then collect rows for the CSV. The second
 * walk draws ids from generators sized by the lists the first walk fills, and the third walk reads
 * those ids. Writes are staged through AddRange, UpdateRange, RemoveRange and per-property
 * modified flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        /// <summary>
        /// Returns the JSON counts, a message that is null on success, and the CSV path, which is
        /// null when the directory could not be read. SyncDept and SyncUser gate the department and
        /// user writes separately, but the tree walks and the CSV export run either way.
        /// </summary>
        public async Task<Tuple<object, string, string>> Upsync(Renvevio.Request.DepartmentSyncRequest request, UserContext profile)
        {
            // Counts start at zero and stay zero for any section whose flag is not true, and for
            // every section on an early return.
            JObject stat = new JObject
            {
                ["user"] = new JObject { { "add", 0 }, { "update", 0 }, { "delete", 0 } },
                ["dept"] = new JObject { { "add", 0 }, { "update", 0 }, { "delete", 0 } },
            };

            string ldapMessage = null;
            OrgUnit serchRoot = null;

            try
            {
                // The request address gets the LDAP scheme prefix, forming the path used by both
                // the searcher and its bound root entry.
                string path = string.Format("LDAP://" + request.Address);
                string userName = request.UserName;
                string passWord = request.Password;

                // The searcher binds with the request credentials and matches organizational units
                // only; only objectClass is loaded because the full entry is fetched from the
                // result.
                var searcher = new DirectorySearcher(path)
                {
                    SearchRoot = new DirectoryEntry(path, userName, passWord),
                    Filter = "(&(objectClass=organizationalUnit))"
                };

                searcher.PropertiesToLoad.Add("objectClass");

                // With a Root value the search starts at the object with that GUID, using the
                // <GUID=...> binding form, instead of at the address itself.
                if (!string.IsNullOrEmpty(request.Root))
                {
                    searcher.SearchRoot.Path = $"{path}/<GUID={request.Root}>";
                }

                // FindOne returns the first matching unit; a null result ends the sync before any
                // database work.
                var searchResult = searcher.FindOne();
                if (searchResult == null)
                {
                    ldapMessage = "Search root not found";
                    return Tuple.Create<object, string, string>(stat, ldapMessage, null);
                }

                var rootEntry = searchResult.GetDirectoryEntry();

                serchRoot = CreateUnitTree(rootEntry);
            }
            catch (Exception e)
            {
                // Any exception while searching or building the tree is logged and swallowed;
                // serchRoot then stays null and the check below returns the generic message.
                _logger.LogError("get ldap data error ," + e.Message);
            }

            if (serchRoot == null)
            {
                ldapMessage = "Get organization info failed";
                return Tuple.Create<object, string, string>(stat, ldapMessage, null);
            }

            // Query filters are ignored so rows they would hide are loaded too; the first walk
            // checks IsDeleted on users matched by login name.
            var userDictionary = await EntityQuery<UserEntity>().IgnoreQueryFilters().ToDictionaryAsync(e => e.Id, e => e);
            var deptDictionary = await EntityQuery<DepartmentEntity>().ToDictionaryAsync(e => e.Id, e => e);
            // Keyed by UserId, so one department row per user is expected; ToDictionaryAsync
            // throws on a duplicate key.
            var userDeptMapping = await EntityQuery<UserOrgEntity>().ToDictionaryAsync(e => e.UserId, e => e);
            // Only ldap_id claims are loaded, keyed by claim id; ClaimValue holds the directory
            // object GUID.
            var userOpenClaims = (await EntityQuery<IdentityUserClaimEntity>().Where(e => e.ClaimType == "ldap_id").ToDictionaryAsync(e => e.Id, e => e));

            var userOpenMapping = new Dictionary<string, UserEntity>();

            // Maps each GUID to its user; claims whose user is missing are skipped, and TryAdd
            // keeps the first claim for a GUID.
            foreach (var item in userOpenClaims)
            {
                if (userDictionary.TryGetValue(item.Value.UserId, out var user))
                {
                    userOpenMapping.TryAdd(item.Value.ClaimValue, user);
                }
            }

            var userLoginMapping = new Dictionary<string, UserEntity>();
            // Login names let accounts without a claim be matched; a duplicate login name keeps
            // the first user.
            foreach (var item in userDictionary)
            {
                userLoginMapping.TryAdd(item.Value.LoginName, item.Value);
            }

            // Department lookup ignores case, unlike the user GUID map, which uses the default
            // comparer.
            var deptOpenMapping = deptDictionary.Values.Where(e => !string.IsNullOrEmpty(e.LdapId))
                    .ToDictionary(e => e.LdapId, e => e, StringComparer.OrdinalIgnoreCase);

            var creator = profile.Id;
            // One timestamp is shared by every user row touched in this run.
            var createTime = DateTime.Now;

            var dbcontext = DbContextProvider.Context;

            // add/update user
            var addUserList = new List<OrgUnit>();
            var addDeptList = new List<OrgUnit>();
            var addUserOrgs = new List<UserOrgEntity>();
            var addUserClaims = new List<IdentityUserClaimEntity>();

            var updateUserList = new List<OrgUnit>();
            var updateDeptList = new List<OrgUnit>();

            _logger.LogInformation("VisitUnitTree:update unit state and grouping units");
            // A user unit matches a stored row by its GUID claim, or else by login name when that
            // row is deleted or has no LdapId. A match copies name, email and mobile onto the
            // stored entity and marks the unit Modified; otherwise a new user is created. For
            // example, a deleted user whose login equals the unit's mail is revived, gets a new
            // claim and counts as an update.
            VisitUnitTree(serchRoot, (OrgUnit unit) =>
            {
                var guid = unit.GetObjectGuid();

                if (unit.ObjectClass == OrgObjectClass.User)
                {
                    // The mail attribute is preferred as login name, with GetLoginName as
                    // fallback.
                    var loginName = unit.TryGetPropertyValue("mail", out string mail) ? mail : unit.GetLoginName();

                    if (userOpenMapping.TryGetValue(guid, out var user) ||
                        (userLoginMapping.TryGetValue(loginName, out user) && (user.IsDeleted || string.IsNullOrEmpty(user.LdapId))))
                    {
                        // A match by login name alone undeletes the row and gets a claim, so later
                        // runs match it by GUID.
                        if (!userOpenMapping.ContainsKey(guid))
                        {
                            user.IsDeleted = false;
                            addUserClaims.Add(new IdentityUserClaimEntity { UserId = user.Id, ClaimType = "ldap_id", ClaimValue = guid });
                        }

                        user.Name = unit.User.Name;
                        user.Email = unit.User.Email;
                        user.Mobile = unit.User.Mobile;

                        // The unit now holds the tracked entity, so later walks change the stored
                        // row rather than the directory copy.
                        unit.User = user;
                        unit.State = DataRowState.Modified;
                        updateUserList.Add(unit);
                    }
                    else
                    {
                        unit.CreateNewUser(loginName, null);
                        addUserList.Add(unit);
                    }
                }
                else if (unit.ObjectClass == OrgObjectClass.OrganizationalUnit)
                {
                    var deptName = unit.TryGetPropertyValue("name", out string name) ? name : unit.GetLoginName();

                    // Departments match only by LdapId; a miss builds a new entity carrying the
                    // GUID and name and marks the unit Added.
                    unit.State = deptOpenMapping.TryGetValue(guid, out var dept) ? DataRowState.Modified : DataRowState.Added;
                    unit.Department = dept ?? new DepartmentEntity { LdapId = guid, Name = deptName, IsDeleted = false };

                    if (unit.State == DataRowState.Added)
                    {
                        addDeptList.Add(unit);
                    }
                    else
                    {
                        // Existing departments take the current directory name.
                        unit.Department.Name = deptName;
                        updateDeptList.Add(unit);
                    }
                }
            });

            // Generators are sized from the add lists, which is why this follows the first walk.
            var userSeq = CreateGenerator<UserEntity>(addUserList.Count + 1);

            var deptSeq = CreateGenerator<DepartmentEntity>(addDeptList.Count + 1);

            _logger.LogInformation("VisitUnitTree:update unit property and create new user ldap claim");
            // Stamps creator and times on every user in the tree, updated ones included, and gives
            // added users and departments their ids. New users also get a department row and a
            // claim here, because their id did not exist during the first walk.
            VisitUnitTree(serchRoot, (OrgUnit unit) =>
            {
                if (unit.User != null)
                {
                    unit.User.Avatar = unit.User.Avatar ?? "default";
                    unit.User.CreateUser = creator;
                    unit.User.CreateDate = createTime;
                    unit.User.ModifyTime = createTime;
                    unit.User.ModifyTime = createTime;

                    if (unit.State == DataRowState.Added)
                    {
                        unit.User.Id = userSeq.Next();
                        unit.User.IsDeleted = false;
                        addUserOrgs.Add(new UserOrgEntity { UserId = unit.User.Id });
                        addUserClaims.Add(new IdentityUserClaimEntity { UserId = unit.User.Id, ClaimType = "ldap_id", ClaimValue = unit.GetObjectGuid() });
                    }
                }

                if (unit.Department != null)
                {
                    // Seq takes that attribute when it parses as an integer, else 0; a missing
                    // telephone attribute sets Telephone to null.
                    unit.Department.Seq = unit.TryGetPropertyValue("msds-merouringOrder", out string order) && int.TryParse(order, out var seq) ? seq : 0;
                    unit.Department.Telephone = unit.TryGetPropertyValue("telephonenumber", out string phone) ? phone : null;

                    if (unit.State == DataRowState.Added)
                    {
                        unit.Department.Id = deptSeq.Next();
                    }

                    // ChiefUserId is looked up in userOpenMapping by this unit's own GUID, and is
                    // 0 when there is no entry.
                    unit.Department.ChiefUserId = userOpenMapping.TryGetValue(unit.GetObjectGuid(), out var user) ? user.Id : 0;
                }
            });

            _logger.LogInformation("VisitUnitTree:update department-department, add user-department relation");
            // Runs after ids exist, so parent ids are final. A top unit gets ParentId -1; any
            // other needs a parent carrying a department, whose id it takes.
            VisitUnitTree(serchRoot, (OrgUnit parent, OrgUnit unit, int manager) =>
            {
                if (unit.Department != null)
                {
                    if (parent == null)
                    {
                        unit.Department.ParentId = -1;
                    }
                    else
                    {
                        var deptId = parent.Department.Id;
                        unit.Department.ParentId = deptId;
                    }

                    // add user-dept relationship
                    if (unit.User != null)
                    {
                        // A unit holding both a user and a department assigns the user to it; an
                        // extra department row is added only for new units when manager is 1.
                        unit.User.DeptId = unit.Department.Id;

                        if (unit.State == DataRowState.Added && manager == 1)
                        {
                            addUserOrgs.Add(new UserOrgEntity { UserId = unit.User.Id, DeptId = unit.Department.Id });
                        }
                    }
                }
            });

            var collection = new List<OrgUnit>();

            // remove non exists user
            var limitset = userOpenMapping.Values.Select(e => e.Id).ToHashSet();
            // Ids of users without an ldap_id claim, plus the creator; used only to detach their
            // department rows below.
            var removeUserSet2 = userDictionary.Keys.Where(e => !limitset.Contains(e)).ToHashSet();
            removeUserSet2.Add(creator);

            limitset = updateUserList.Select(e => e.User.Id).ToHashSet();
            // Users holding a claim but not matched in this run; they lose claims and are
            // soft-deleted. For example, with claims for users 5, 6 and 7 and only 5 and 7
            // matched, the set is {6}. The creator is then removed from it.
            var removeUserSet = userOpenMapping.Values.Select(e => e.Id).Where(e => !limitset.Contains(e)).ToHashSet();

            // remove non exists department
            limitset = updateDeptList.Select(e => e.Department.Id).ToHashSet();
            // Every stored department not matched by GUID is removed, except negative ids; stored
            // ids {-1, 3, 4} with 3 matched leave {4}.
            var removeDeptSet = deptDictionary.Keys.Where(e => !limitset.Contains(e)).ToHashSet();
            removeUserSet.Remove(creator);
            removeDeptSet.RemoveWhere(e => e < 0);

            #region export users/department

            // Only an exact true applies department changes; null counts as false.
            if (request.SyncDept == true)
            {
                AddRange(addDeptList.Select(e => e.Department));
                UpdateRange(updateDeptList.Select(e => e.Department));

                if (removeDeptSet.Any())
                {
                    // Rows pointing at a removed department move to -1, and only DeptId is flagged
                    // modified.
                    foreach (var item in userDeptMapping.Where(e => removeDeptSet.Contains(e.Value.DeptId)))
                    {
                        var userOrg = item.Value;
                        userOrg.DeptId = -1;
                        dbcontext.Entry(userOrg).Property(e => e.DeptId).IsModified = true;
                    }

                    // Removed departments are also recorded as Deleted units for the CSV.
                    collection.AddRange(deptDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value).Select(
                          e => new OrgUnit(e.Id, e, null) { State = DataRowState.Deleted }));
                    RemoveRange(deptDictionary.Where(e => removeDeptSet.Contains(e.Key)).Select(e => e.Value));

                    // Permission rows whose Id equals a removed department id are deleted through
                    // stub entities holding only the key.
                    var set = EntityQuery<PermissionEntity>(true).Where(e => removeDeptSet.Contains(e.Id));
                    RemoveRange(set.Select(e => new PermissionEntity { Id = e.Id }));
                }

                if (removeUserSet2.Any())
                {
                    // Rows already set to -1 above fail the DeptId check and are skipped here.
                    foreach (var userId in removeUserSet2)
                    {
                        if (userDeptMapping.TryGetValue(userId, out var row) &&
                            row.DeptId != -1 &&
                            removeDeptSet.Contains(row.DeptId))
                        {
                            row.DeptId = -1;
                            dbcontext.Entry(row).Property(e => e.DeptId).IsModified = true;
                        }
                    }
                }

                stat["dept"]["add"] = addDeptList.Count;
                stat["dept"]["update"] = updateDeptList.Count;
                stat["dept"]["delete"] = deptDictionary.Count(e => removeDeptSet.Contains(e.Key));
            }

            #endregion

            #region export users/user

            // Without SyncUser the claims, department rows and users prepared in the walks are not
            // staged.
            if (request.SyncUser == true)
            {
                if (addUserOrgs.Any())
                {
                    // Department rows and claims draw ids from their own generators, sized to the
                    // exact count.
                    var userOrgSeq = CreateGenerator<UserOrgEntity>(addUserOrgs.Count);
                    addUserOrgs.ForEach(e => e.Id = userOrgSeq.Next());

                    AddRange(addUserOrgs);
                }

                if (addUserClaims.Any())
                {
                    var userNameSeq2 = CreateGenerator<IdentityUserClaimEntity>(addUserClaims.Count);
                    addUserClaims.ForEach(e => e.Id = userNameSeq2.Next());

                    AddRange(addUserClaims);
                }

                AddRange(addUserList.Select(e => e.User));

                foreach (var unit in updateUserList)
                {
                    var entry = Update(unit.User);

                    // Updated users keep their stored Avatar and Signature.
                    entry.Property(e => e.Avatar).IsModified = false;
                    entry.Property(e => e.Signature).IsModified = false;

                    // Password is excluded only when the entity already has a non-empty one.
                    if (!string.IsNullOrEmpty(unit.User.Password))
                    {
                        entry.Property(e => e.Password).IsModified = false;
                    }
                }

                // With the claim gone and the user deleted, a reappearing account can again be
                // matched by login name.
                RemoveRange(userOpenClaims.Where(e => removeUserSet.Contains(e.Value.UserId)).Select(e => e.Value));

                var deletecount = 0;
                if (removeUserSet.Any())
                {
                    // Removal is soft: only IsDeleted is flagged, and each user is recorded as a
                    // Deleted unit for the CSV.
                    foreach (var kvp in userDictionary.Where(e => removeUserSet.Contains(e.Key)))
                    {
                        var user = kvp.Value;
                        user.IsDeleted = true;
                        dbcontext.Entry(user).Property(e => e.IsDeleted).IsModified = true;

                        collection.Add(new OrgUnit(user.Id, null, user) { State = DataRowState.Deleted });
                        deletecount++;
                    }
                }

                stat["user"]["add"] = addUserList.Count;
                stat["user"]["update"] = updateUserList.Count;
                stat["user"]["delete"] = deletecount;
            }

            #endregion

            _logger.LogInformation("VisitUnitTree:export to csv");
            // New users are wrapped in a fresh unit marked Modified, updated units are added as
            // they are, and units without a user add nothing; deletions were collected earlier.
            VisitUnitTree(serchRoot, (OrgUnit unit) =>
            {
                if (unit.User != null)
                {
                    if (unit.State == DataRowState.Added)
                    {
                        collection.Add(new OrgUnit(unit.User) { State = DataRowState.Modified });
                    }
                    else if (unit.State == DataRowState.Modified)
                    {
                        collection.Add(unit);
                    }
                }
            });

            // The export writes the collected units and returns the path passed back as the third
            // item.
            var csvPath = await ExportToCsvAsync(collection);

            // ldapMessage is still null here, meaning success.
            return Tuple.Create<object, string, string>(stat, ldapMessage, csvPath);
        }
    }
}
