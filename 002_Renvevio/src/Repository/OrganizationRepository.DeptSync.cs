using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Newtonsoft.Json.Linq;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public async Task<Tuple<object, string, string>> DeptSyncAsync(Request.DepartmentSyncRequest request, DomainModels.UserContext profile)
        {
            var syncResult = new DeptSyncResult();
            // When neither departments nor users are requested, an empty result is returned and
            // nothing is parsed or read.
            if (!request.SyncDept && !request.SyncUser)
                return new Tuple<object, string, string>(syncResult, null, null);
            var ldapDept = JArray.Parse(request.DeptJson);

            var collection = new List<OrgUnit>();
            // Department ids 0 to 9 are protected from both removal paths.
            var limitset = new HashSet<Int32> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

            // Units whose type is switched off in the request are left out, so later passes never
            // assign them ids or save them.
            foreach (var u in GetOrgUnit(null, null, ldapDept, collection))
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        if (!request.SyncDept) continue;
                        break;
                    case OrgUnitType.User:
                        if (!request.SyncUser) continue;
                        break;
                }
                collection.Add(u);
            }

            // ToDictionaryAsync throws on a duplicate key. A repeated LdapId, OpenId, login name
            // or UserOrg UserId therefore stops the sync before anything is saved.
            var deptOpenMapping = await dbcontext.Set<DepartmentEntity>().Where(e => e.LdapId != null).ToDictionaryAsync(e => e.LdapId);
            var userOpenMapping = await dbcontext.Set<UserEntity>().Where(e => e.OpenId != null).ToDictionaryAsync(e => e.OpenId);
            var userLoginMapping = await dbcontext.Set<UserEntity>().Where(e => e.LoginName != null).ToDictionaryAsync(e => e.LoginName);
            var userDeptMapping = await dbcontext.Set<UserOrgEntity>().ToDictionaryAsync(e => e.UserId);

            var addDeptList = new List<OrgUnit>();
            var updateDeptList = new List<OrgUnit>();
            var addUserList = new List<OrgUnit>();
            var updateUserList = new List<OrgUnit>();

            foreach (var u in collection)
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        if (deptOpenMapping.TryGetValue(u.Id as string, out var entityWithId))
                        {
                            // Departments are matched on LdapId, and the sign of each Id decides
                            // the outcome. When both Ids have the same sign, the unit is an
                            // update. When only the stored Id is negative, the unit becomes an
                            // add. When only the incoming Id is negative, the unit is still an
                            // update and the stored row is handed to Remove.
                            if (entityWithId.Id < 0 && u.Department.Id < 0)
                            {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else if (entityWithId.Id >= 0 && u.Department.Id >= 0)
                            {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else if (entityWithId.Id < 0 && u.Department.Id >= 0)
                            {
                                addDeptList.Add(u);
                                u.State = DataRowState.Added;
                            }
                            else if (entityWithId.Id >= 0 && u.Department.Id < 0)
                            {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                                Remove(entityWithId);
                            }
                        }
                        else
                        {
                            if (u.Department.Id < 0)
                            {
                                updateDeptList.Add(u);
                                u.State = DataRowState.Modified;
                            }
                            else
                            {
                                addDeptList.Add(u);
                                u.State = DataRowState.Added;
                            }
                        }
                        break;
                    case OrgUnitType.User:
                        // An existing user is recognised by OpenId first, or by login name.
                        if (userOpenMapping.ContainsKey(u.Id as string) || userLoginMapping.ContainsKey(u.User.LoginName))
                        {
                            updateUserList.Add(u);
                            u.State = DataRowState.Modified;
                        }
                        else
                        {
                            addUserList.Add(u);
                            u.State = DataRowState.Added;
                        }
                        break;
                }
            }

            // All rows created in this run share one timestamp and creator.
            var createTime = DateTime.Now;
            var creator = profile.Id;
            var deptSeq = await SequenceGeneratorAsync<DepartmentEntity>();
            var userSeq = await SequenceGeneratorAsync<UserEntity>();
            var addUserClaims = new List<IdentityUserClaimEntity>();

            foreach (var u in collection)
            {
                switch (u.Type)
                {
                    case OrgUnitType.Dept:
                        var dept = u.Department;
                        if (u.State == DataRowState.Added)
                        {
                            dept.Id = deptSeq.Next();
                            // Every added department gets a new random Code. A changed department
                            // keeps its stored Code, or gets a new one if the Code is null.
                            dept.Code = Guid.NewGuid().ToString();
                            dept.CreateUser = creator;
                            dept.CreateDate = createTime;
                            dept.LdapId = u.Id.ToString();
                        }
                        else if (u.State == DataRowState.Modified)
                        {
                            if (deptOpenMapping.TryGetValue(u.Id as string, out var dbEntity))
                            {
                                // Only a non-negative incoming Id is replaced by the stored Id. A
                                // negative incoming Id is kept as it is.
                                if (u.Department.Id >= 0)
                                    dept.Id = dbEntity.Id;
                                dept.Code = dbEntity.Code ?? Guid.NewGuid().ToString();
                            }
                            if (dept.Code == null)
                                dept.Code = Guid.NewGuid().ToString();
                            dept.LdapId = u.Id.ToString();
                        }
                        break;
                    case OrgUnitType.User:
                        var user = u.User;
                        // Every synced user is given Source 1, and this value is read again when
                        // claims are checked below.
                        user.Source = 1;
                        var addClaim = false;
                        if (u.State == DataRowState.Added)
                        {
                            user.Id = userSeq.Next();
                            user.CreateUser = creator;
                            user.CreateDate = createTime;
                            addClaim = true;
                        }
                        else if (u.State == DataRowState.Modified)
                        {
                            //覆盖写入，登陆来源会基于openId的更新而更新
                            DomainModels.UserEntity dto = null;
                            var foundByOpenId = userOpenMapping.TryGetValue(u.Id as string, out dto);
                            if (foundByOpenId || userLoginMapping.TryGetValue(user.LoginName, out dto))
                            {
                                user.Id = dto.Id;
                                user.Avatar = dto.Avatar;
                                user.Signature = dto.Signature;
                                user.Password = dto.Password;            //密码登陆仍可用
                                // A matched user is always written back as not deleted. The stored
                                // avatar, signature and password are carried over so the overwrite
                                // does not clear them.
                                user.IsDeleted = false;
                                dto.Source = 1;
                            }
                            // A user matched only by login name, or not matched at all, gets a new
                            // "ldap_id" claim. A user already matched by OpenId gets no new claim.
                            addClaim = !foundByOpenId;
                        }
                        if (addClaim)
                        {
                            addUserClaims.Add(new IdentityUserClaimEntity()
                            {
                                UserId = user.Id,
                                ClaimType = "ldap_id",
                                ClaimValue = u.Id.ToString()
                            });
                        }
                        break;
                }
            }
            // This snapshot is taken before any save, so users added in this run are not in it.
            var userDictionary = await dbcontext.Set<UserEntity>()
                .ToDictionaryAsync(e => e.Id);


            #region Step 2 refine updates with references
            //处理父子关系
            var removeDeptSet = new HashSet<Int32>();
            // The tree is enumerated again here because the parent links and ids are only complete
            // after the previous pass.
            foreach (var u in GetOrgUnit(null, null, ldapDept, collection))
            {
                OrgUnit NearestUserOwner(OrgUnit current)
                {
                    if (current.Owner == null) return null;
                    if (current.Owner.Type == OrgUnitType.User) return current.Owner;
                    return NearestUserOwner(current.Owner);
                }

                // Ids 0 to 9 are never marked for removal here. Any other department goes into
                // removeDeptSet when its nearest user ancestor has an OpenId that is not in the
                // database.
                if (u.Type == OrgUnitType.Dept && !limitset.Contains(u.Department.Id))
                {
                    if (NearestUserOwner(u)?.Id is string ownerId && !userOpenMapping.ContainsKey(ownerId))
                    {
                        removeDeptSet.Add(u.Department.Id);
                    }
                }
            }

            var addUserOrgs = new List<UserOrgEntity>();
            foreach (var u in GetOrgUnit(null, null, ldapDept, collection))
            {
                if (u.Owner?.Type == OrgUnitType.Dept)
                {
                    if (u.Type == OrgUnitType.Dept)
                    {
                        DepartmentEntity dept = u.Owner.Department, childDept = u.Department;
                        // Each child is built from its parent's values, so the parent's Id,
                        // FullName and DeptPath must already be final. For example, a parent with
                        // FullName "A" and DeptPath "1/" and a child with Id 5 named "B" give
                        // FullName "A/B" and DeptPath "1/5/".
                        childDept.ParentId = u.Owner.Department.Id;             //更新后的父子关系
                        childDept.FullName = $"{dept.FullName}/{childDept.Name}"; //更新后的FullName
                        childDept.DeptPath = $"{dept.DeptPath}{childDept.Id}/";  //更新后的部门路径
                        childDept.Seq = u.Seq;
                    }
                    else if (u.Type == OrgUnitType.User)
                    {
                        // A changed user that already has a link keeps that row, and only its
                        // DeptId column is marked as modified. A changed user without a link, like
                        // a new user, gets a fresh UserOrgEntity.
                        if (u.State == DataRowState.Modified && userDeptMapping.TryGetValue(u.User.Id, out var dto))
                        {
                            dto.DeptId = u.Owner.Department.Id;
                            dbcontext.Entry(dto).Property(e => e.DeptId).IsModified = true;
                        }
                        else if (u.State == DataRowState.Added || u.State == DataRowState.Modified)
                        {
                            addUserOrgs.Add(new UserOrgEntity()
                            {
                                UserId = u.User.Id,
                                DeptId = u.Owner.Department.Id,
                                CreateUser = creator,
                                CreateDate = createTime
                            });
                        }
                    }
                }
            }

            // Added departments are saved here, before the updated departments, users and links
            // are saved.
            var addd = await SaveCollectionAsync(addDeptList.Select(e => e.Department));//任务执行过程中可能有数据库来源的数据变动

            #endregion

            // Only users that have an OpenId and a remove status are collected here.
            var removeUserSet = userOpenMapping.Where(e => e.Value.Status == UserEntity.STATUSREMOVE).Select(e => e.Value.Id).ToHashSet();
            
            if (updateDeptList?.Any() ?? false)
                syncResult.Departments.UpdatedRows += await SaveCollectionAsync(updateDeptList.Select(e => e.Department));
            if (addDeptList?.Any() ?? false)
                syncResult.Departments.AddedRows += addd;

            syncResult.Users.UpdatedRows += await SaveCollectionAsync(updateUserList.Select(e => e.User));
            syncResult.Users.AddedRows += await SaveCollectionAsync(addUserList.Select(e => e.User));


            //处理用户变动时的用户与组织关系维护
            var generator = await SequenceGeneratorAsync<UserOrgEntity>();
            // Link and claim ids are taken from their sequences just before saving, after every
            // user Id is final.
            addUserOrgs.ForEach(e => e.Id = generator.Next());
            syncResult.UserOrgs.AddedRows += await SaveCollectionAsync(addUserOrgs);
            var g = await SequenceGeneratorAsync<IdentityUserClaimEntity>();
            addUserClaims.ForEach(e => e.Id = g.Next());
            syncResult.IdentityUserClaims.AddedRows += await SaveCollectionAsync(addUserClaims);

            // limitset holds 0, so the second condition removes only departments with a negative
            // Id.
            syncResult.Departments.RemovedRows += await RemoveCollectionAsync<DepartmentEntity>(e =>
                    removeDeptSet.Contains(e.Id) || (e.Id <= 0 && !limitset.Contains(e.Id)));

            // A claim's user is selected only when the snapshot holds the user with Source 1 and
            // users were synced in this run without including that user.
            bool findOwner(int userId)
            {              
                // The Source value 1 set during the user pass is what this check reads.
                if (userDictionary.TryGetValue(userId, out var user) && user.Source == 1)
                    //数据库中有记录，被搜索结果排除了，这种情况需要删
                    if (userDictionary.TryGetValue(userId, out var dbUser))
                        return request.SyncUser && !collection.Any(e => e.Type == OrgUnitType.User && e.User.Id == userId);
                return false;
            }
            var userClaimsMapping = await dbcontext.Set<IdentityUserClaimEntity>().ToDictionaryAsync(e => e.Id);
            var claimUserSet = userClaimsMapping.Where(e => findOwner(e.Value.UserId)).Select(e => e.Value.UserId).ToHashSet();
            syncResult.Users.RemovedRows += await RemoveCollectionAsync<UserEntity>(e => removeUserSet.Contains(e.Id) ||
                claimUserSet.Contains(e.Id));

            return new Tuple<object, string, string>(syncResult, null, null);
        }

#if REPEATED_PIECE // moved, with the members the directory syncs read, to OrganizationRepository.UnitTree.cs
        public enum OrgUnitType
        {
            Dept, User
        }

        /// <summary>
        /// LDAP同步结构
        /// </summary>
        public class OrgUnit
        {
            // From the directory-reading piece (OrganizationRepository.UnitTree.cs): the constructor and
            // SubUnits, created only on first access and never null.
            readonly static Func<IList<OrgUnit>> Factory = () => new List<OrgUnit>();
            readonly Lazy<IList<OrgUnit>> _childUnits = new Lazy<IList<OrgUnit>>(Factory);

            public OrgUnit(object id, DepartmentEntity department, UserEntity user)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));

                User = user;
                Department = department;
                // A unit given no department is typed as User, even if user is also null.
                Type = department != null ? OrgUnitType.Dept : OrgUnitType.User;
            }

            public OrgUnit(UserEntity user) : this(user.Id, null, user)
            {
            }

            public IList<OrgUnit> SubUnits => _childUnits.Value;

            public OrgUnitType Type { get; set; }

            public DepartmentEntity Department { get; set; }

            public UserEntity User { get; set; }

            /**
             * 以LDAP为基准的dept_id
             */
            public object Id { get; set; }

            public JObject Extend { get; set; }

            public JObject Link { get; protected set; }

            public Dictionary<string, object> Changelog { get; } = new Dictionary<string, object>();

            /// <summary>
            /// 是否与数据库中的对象具有相同的记录
            /// </summary>
            public bool SameMapping { get; set; }

            public DataRowState State { get; set; }

            public int Seq { get; set; }

            public List<OrgUnit> Children { get; } = new List<OrgUnit>();

            public OrgUnit Owner { get; set; }
        }
#endif
    }
}
