using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Refit;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public async Task ImportUser(IList<UserEntity> entity)
        {
            var now = DateTime.Now;
            var creator = entity.Select(e => e.CreateUser).FirstOrDefault();

            var addRoleNames = entity.SelectMany(e => e.Roles).Where(e => e.Id == 0 && !string.IsNullOrWhiteSpace(e.Name)).Select(e => e.Name).Distinct().ToList();
            var addRoles = new List<RoleEntity>();
            var roleseq = await CurrentContext.Set<RoleEntity>().OrderByDescending(e => e.Seq).Select(e => e.Seq).FirstOrDefaultAsync();
            if (addRoleNames.Any())
            {
                var generator = CreateGenerator<RoleEntity>(addRoleNames.Count);
                var owner = await CurrentContext.Set<CategoryEntity>().Where(e => e.Type == 4 && e.ParentId == -1).OrderBy(e => e.Seq).Select(e => e.Id).FirstOrDefaultAsync();
                foreach (var item in addRoleNames)
                {
                    var cmd = new RoleEntity
                    {
                        Id = await generator.NextAsync(),
                        Owner = owner,
                        Name = item,
                        CreateDate = now,
                        CreateUser = creator,
                        State = true,
                        Seq = ++roleseq
                    };

                    foreach (var rid in entity)
                    {
                        foreach (var rel in rid.Roles.Where(e => e.Name == item))
                        {
                            rel.Id = cmd.Id;
                        }
                    }

                    addRoles.Add(cmd);
                }
                await AddRangeAsync(addRoles);
            }

            var roleId = entity.SelectMany(e => e.Roles).Select(e => e.Id).ToList();
            var deptId = entity.Select(e => e.DeptId).ToList();

            var q = await CurrentContext.Set<PermissionEntity>().Where(e => roleId.Contains(e.RoleId.Value) && deptId.Contains(e.DeptId.Value)).ToListAsync();

            foreach (var item in entity)
            {
                var perList = q.Where(e => item.Roles.Select(f => (int?)f.Id).Contains(e.RoleId) && e.DeptId == item.DeptId).Select(e => e.Id).ToArray();
                if (perList.Any())
                {
                    item.Permissions = perList;
                }
            }

            var addPermissionList = new List<Tuple<int, int>>();
            foreach (var u in entity)
            {
                addPermissionList.AddRange(u.Roles.Where(e => addRoles.Select(f => f.Id).Contains(e.Id)).Select(rid => Tuple.Create(rid.Id, u.DeptId)));
            }

            if (addPermissionList.Any())
            {
                var generator = CreateGenerator<PermissionEntity>(addPermissionList.Count);

                foreach(var item in addPermissionList.Distinct())
                {
                    var cmd = new PermissionEntity
                    {
                        Id = await generator.NextAsync(),
                        RoleId = item.Item1,
                        DeptId = item.Item2,
                        CreateDate = now,
                        CreateUser = creator
                    };


                    foreach (var i in entity.Where(e => e.Roles.Select(f => f.Id).Contains(item.Item1) && e.DeptId == item.Item2).ToList())
                    {
                        if (i.Permissions == null)
                        {
                            i.Permissions = new int[] { cmd.Id };
                        }
                        else
                        { 
                            var list = i.Permissions.ToList();
                            list.Add(cmd.Id);
                            i.Permissions = list.ToArray();
                        }
                    }

                    await AddAsync(cmd);
                }
            }

            var userGenerator = CreateGenerator<UserEntity>(entity.Count);
            var userOrgGenerator = CreateGenerator<UserOrgEntity>(entity.Count);
            var permissionGenerator = CreateGenerator<UserPermissionEntity>(entity.Count);

            foreach (var item in entity)
            {
                item.Id = await userGenerator.NextAsync();
                item.CreateDate = now;

                var userOrg = new UserOrgEntity
                {
                    Id = await userOrgGenerator.NextAsync(),
                    DeptId = item.DeptId,
                    UserId = item.Id,
                    CreateUser = item.CreateUser,
                    CreateDate = now
                };

                await AddAsync(userOrg);

                if (item.Permissions != null)
                {
                    foreach (var permission in item.Permissions)
                    {
                        var col = new UserPermissionEntity { Id = await permissionGenerator.NextAsync(), PermissionId = permission, UserId = item.Id, CreateUser = item.CreateUser, CreateDate = now };
                        await AddAsync(col);
                    }
                }
            }

            AddRange(entity);
        }

        public async Task DeletePermissionList(int[] list)
        {
            // The permissions and the rows that hold them are removed by RemovePermissionAsync
            // (OrganizationRepository.Permissions.cs); this copy's RolePermissionEntity/DeleteRangeAsync
            // exist nowhere.
            await RemovePermissionAsync(list);
#if REPEATED_PIECE
            var arr = await CurrentContext.Set<RolePermissionEntity>().Where(e => list.Contains(e.PermissionId)).Select(e => e.Id).ToListAsync();

            await DeleteRangeAsync<PermissionEntity>(list.Select(e => new object[] { e }));

            await DeleteRangeAsync<RolePermissionEntity>(arr.Select(e => new object[] { e }));
#endif
        }

        public async Task<bool> CheckSystemPermissionAsync(Expression<Func<PermissionEntity, bool>> predicate)
        {
            // True for a system (cross-department) permission, which callers refuse to delete:
            // AnyPermissionAsync (OrganizationRepository.Permissions.cs); this copy reads a
            // RolePermissionEntity that exists nowhere.
            return await AnyPermissionAsync(predicate);
#if REPEATED_PIECE
            var weicomm = await CurrentContext.Set<PermissionEntity>().Where(predicate).Select(e => new { e.Id, e.RoleId }).ToListAsync();

            var userCount = await CurrentContext.Set<UserPermissionEntity>().Where(e => weicomm.Select(e => e.Id).Contains(e.PermissionId)).CountAsync();
            if (userCount > 0)
            {
                return false;
            }

            var rolePermissionCount = await CurrentContext.Set<RolePermissionEntity>().Where(e => weicomm.Select(e => e.Id).Contains(e.PermissionId)).CountAsync();
            if (rolePermissionCount > 0)
            {
                return false;
            }

            var roleCount = await CurrentContext.Set<RoleEntity>().Where(e => weicomm.Select(e => e.RoleId).Contains(e.Id) && e.Name == "系统").CountAsync();
            if (roleCount > 0)
            {
                return false;
            }

            return true;
#endif
        }

        private void UpdateRecursive(int source, DepartmentEntity parent, IList<DepartmentEntity> list)
        {
            if (parent == null || !list.Any())
            {
                return;
            }

            foreach (var item in list.Where(e => e.ParentId == parent.Id))
            {
                item.FullName = $"{parent.FullName}/{item.Name}";
                item.DeptPath = $"{parent.DeptPath}{item.Id}/";
                if (item.Id != source)
                {
                    var entry = CurrentContext.Entry(item);
                    entry.Property(e => e.DeptPath).IsModified = true;
                    entry.Property(e => e.FullName).IsModified = true;
                }

                UpdateRecursive(source, item, list);
            }
        }

        public async Task UpdateDepartment(DepartmentEntity entity)
        {
            var entry = this.CurrentContext.Entry(entity);

            entry.Property(e => e.Name).IsModified = true;
            entry.Property(e => e.Code).IsModified = true;
            entry.Property(e => e.Unit).IsModified = true;

            if (entity.Id <= 0)
            {
                entity.FullName = entity.Name;
            }
            else
            {
                var parentFullName = await this.EntityQuery<DepartmentEntity>()
                    .Where(e => e.Id == entity.ParentId).Select(e => e.FullName).FirstOrDefaultAsync();
                entity.FullName = parentFullName + '/' + entity.Name;
            }
            entry.Property(e => e.FullName).IsModified = true;
        }

        public async Task<bool> CheckLdapAsync(DepartmentSyncRequest request)
        {
            DirectoryEntry Entry = new DirectoryEntry($"LDAP://{request.Address}", request.UserName, request.Password);
            try
            {
                var deSearch = new DirectorySearcher(Entry);
                deSearch.Filter = "(samaccountName=" + EscapeLdapFilterValue(request.UserName) + ") ";
                deSearch.PropertiesToLoad.Add("cn");
                SearchResult results = deSearch.FindOne();
                var t = results?.GetDirectoryEntry();

                await Task.CompletedTask;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        public async Task<Tuple<object, string, string>> SyncDepartmentsFromLDAPAsync(DepartmentSyncRequest request, UserContext profile)
        {
            // Callers read Item2 as an error (null on success) and Item3 as the CSV log name;
            // that is what Upsync (OrganizationRepository.LdapSync.cs) returns. This copy is written against
            // members that exist nowhere (GetAllDepartmentsAsync, SueecssCount, request.Channel ...).
            return await Upsync(request, profile);
#if REPEATED_PIECE
            var now = DateTime.Now;

            var departments = await this.GetLdapDepartments(request);

            var checkResult = await this.CheckLdapAsync(request);
            if (!checkResult)
            {
                return Tuple.Create<object, string, string>(null, "账户密码有误", null);
            }

            if (departments == null)
            {
                return Tuple.Create<object, string, string>(null, "未匹配到组织", null);
            }

            if (departments.Any(e => e.Name.EndsWith("部")))
            {
                return Tuple.Create<object, string, string>(null, "导入的组织不能是部门", null);
            }

            var departmentCount = departments.Count();

            var depts = await GetAllDepartmentsAsync();

            foreach (var item in request.Deletes)
            {
                var count = await DeleteAndRelatedDataNoSaveAsync<DepartmentEntity>(item);
                if (count <= 0)
                {
                    return Tuple.Create<object, string, string>(null, $"含有依赖数据不能删除：{item}", null);
                }
                var localItem = depts.FirstOrDefault(e => e.Id == item);
                if (localItem != null)
                {
                    depts.Remove(localItem);
                }
            }

            foreach (var item in departments)
            {
                var dept = new DepartmentEntity
                {
                    Code = item.Code,
                    Name = item.Name,
                    FullName = item.Name,
                };

                if (item.Id > 0)
                {
                    var source = depts.Where(e => e.Id == item.ParentId).FirstOrDefault();
                    if (source != null)
                    {
                        dept.ParentId = item.ParentId;
                        dept.FullName = source.FullName + '/' + item.Name;
                        dept.DeptPath = $"{source.DeptPath}{item.ParentId}/";
                    }
                }
                var local = depts.Where(e => (e.Id == item.Id && e.Id > 0) || (e.Code == item.Code)).FirstOrDefault();
                if (local == null)
                {
                    await this.AddAsync<DepartmentEntity, int>(dept);
                }
                else
                {
                    local.Code = item.Code;
                    local.Name = item.Name;

                    dept.Id = local.Id;
                    await this.UpdateAsync(dept);
                }
                SueecssCount++;
            }
            await this.CurrentContext.Database.BeginTransactionAsync();

            await this.SaveChangesAsync();

            SueecssCount -= departmentCount;

            foreach (var item in departments)
            {
                item.ParentId = -1;
            }

            var depList = await this.GetAllDepartmentsAsync();

            foreach (var item in departments.Where(e => e.ParentId < 0))
            {
                if (depList.Any(e => e.Id == item.ParentId))
                {
                    item.ParentId = depList.Where(e => e.Id == item.ParentId).Select(e => e.Id).FirstOrDefault();
                }
                else
                {
                    item.ParentId = request.Parent;
                }
                var local = depList.FirstOrDefault(e => e.Code == item.Code);
                if (local != null)
                {
                    item.Id = local.Id;
                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;

                    await UpdateDepartment(item);

                    UpdateRecursive(item.Id, item, departments.AsEnumerable().ToList());
                }
                else
                {
                    item.CreateDate = now;
                    item.CreateUser = profile.Id;

                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;

                    if (request.Area > 0)
                    {
                        item.Resion = request.Area;
                    }

                    await AddAsync(item);
                }
                SueecssCount++;
            }

            await this.CurrentContext.Database.CommitTransactionAsync();

            var log = new LogEntity
            {
                ObjectId = request.Channel,
                State = false,
                Operation = request.Channel == 1 ? "导入LDAP组织" : "导入企业微信组织",
                ObjectName = nameof(DepartmentEntity),
                LogDateTime = DateTime.Now,
                Platform = ClientEndType.Desktop,
                UserId = profile.Id,
                WhenOccurred = 2,
                Application = 17,
                Description = request.Channel == 1 ? $"{(this.SueecssCount <= 0 ? "导入失败," : "")}共找到{departments?.Count ?? 0}组织，{this.FailureCount}失败，{this.SueecssCount}成功" : "",
            };

            await AddAsync(log);

            return Tuple.Create<object, string, string>(departments, "执行成功", departments is null ? "" : System.Text.Json.JsonSerializer.Serialize(departments));
#endif
        }

        public async Task<Tuple<object, string, string>> SyncDepartmentsFromWorkWeChatAsync(DepartmentSyncRequest request, UserContext profile)
        {
            // Callers read Item2 as an error (null on success) and Item3 as the CSV log name;
            // that is what SyncWorkWeixin (OrganizationRepository.WorkWeixinSync.cs) returns. This copy is written against
            // members that exist nowhere (GetAllDepartmentsAsync, SueecssCount, request.Channel ...).
            return await SyncWorkWeixin(profile, request);
#if REPEATED_PIECE
            var now = DateTime.Now;

            var departments = await this.GetWorkWeChatDepartments(request);

            if (departments is null)
                return Tuple.Create<object, string, string>(null, "执行成功", "");

            var departmentCount = departments.Count();

            var depts = await GetAllDepartmentsAsync();

            foreach (var item in request.Deletes)
            {
                var count = await DeleteAndRelatedDataNoSaveAsync<DepartmentEntity>(item);
                if (count <= 0)
                {
                    return Tuple.Create<object, string, string>(null, $"含有依赖数据不能删除：{item}", null);
                }
                var localItem = depts.FirstOrDefault(e => e.Id == item);
                if (localItem != null)
                {
                    depts.Remove(localItem);
                }
            }

            foreach (var item in departments)
            {
                var dept = new DepartmentEntity
                {
                    Code = item.Code,
                    Name = item.Name,
                };

                if (item.Id > 0)
                {
                    var source = depts.Where(e => e.Id == item.ParentId).FirstOrDefault();
                    if (source != null)
                    {
                        dept.ParentId = item.ParentId;
                        dept.FullName = source.FullName + '/' + item.Name;
                        dept.DeptPath = $"{source.DeptPath}{item.ParentId}/";
                    }
                }

                var local = depts.Where(e => (e.Id == item.Id && e.Id > 0) || (e.Code == item.Code)).FirstOrDefault();
                if (local == null)
                {
                    await this.AddAsync<DepartmentEntity, int>(dept);
                }
                else
                {
                    local.Code = item.Code;
                    local.Name = item.Name;

                    dept.Id = local.Id;
                    await this.UpdateAsync(dept);
                }
                this.SueecssCount++;
            }
            await this.CurrentContext.Database.BeginTransactionAsync();

            await this.SaveChangesAsync();

            SueecssCount -= departmentCount;

            foreach (var item in departments)
            {
                item.ParentId = -1;
            }

            var depList = await this.GetAllDepartmentsAsync();

            foreach (var item in departments.Where(e => e.ParentId < 0))
            {
                if (depList.Any(e => e.Id == item.ParentId))
                {
                    item.ParentId = depList.Where(e => e.Id == item.ParentId).Select(e => e.Id).FirstOrDefault();
                }
                else
                {
                    var itemId = request.Parent;
                    item.ParentId = itemId;
                }
                var local = depList.FirstOrDefault(e => e.Code == item.Code);
                if (local != null)
                {
                    item.Id = local.Id;
                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;
                    item.DeptPath = $"{departments.FirstOrDefault(e => e.Id == item.ParentId)?.DeptPath}{item.ParentId}/";

                    await UpdateDepartment(item);

                    UpdateRecursive(item.Id, item, departments.AsEnumerable().ToList());
                }
                else
                {
                    item.CreateDate = now;
                    item.CreateUser = profile.Id;

                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;

                    if (request.Area > 0)
                    {
                        item.Resion = request.Area;
                    }

                    await AddAsync(item);
                }
                this.SueecssCount++;
            }

            await this.CurrentContext.Database.CommitTransactionAsync();

            var log = new LogEntity
            {
                ObjectId = request.Channel,
                State = false,
                Operation = request.Channel == 1 ? "导i入LDAP组织" : "导入企业微信组织",
                ObjectName = nameof(DepartmentEntity),
                LogDateTime = DateTime.Now,
                Platform = ClientEndType.Desktop,
                UserId = profile.Id,
                WhenOccurred = 2,
                Application = 17,
                Description = request.Channel == 1 ? $"{(this.SueecssCount <= 0 ? "导入失败," : "")}共找到{departments?.Count ?? 0}组织，{this.FailureCount}失败，{this.SueecssCount}成功" : "",
            };

            await AddAsync(log);

            return Tuple.Create<object, string, string>(departments, "执行成功", departments is null ? "" : System.Text.Json.JsonSerializer.Serialize(departments));
#endif
        }

        public async Task<Tuple<object, string, string>> SyncDepartmentsFromDingTalkAsync(DepartmentSyncRequest request, UserContext profile)
        {
            // Callers read Item2 as an error (null on success) and Item3 as the CSV log name;
            // that is what SyncUserDataAsync (OrganizationRepository.DingTalkSync.cs) returns. This copy is written against
            // members that exist nowhere (GetAllDepartmentsAsync, SueecssCount, request.Channel ...).
            return await SyncUserDataAsync(request, profile);
#if REPEATED_PIECE
            var now = DateTime.Now;

            var departments = await this.GetDingTalkDepartments(request);

            if (departments is null)
                return Tuple.Create<object, string, string>(null, "执行成功", "");

            var departmentCount = departments.Count();

            var depts = await GetAllDepartmentsAsync();

            foreach (var item in request.Deletes)
            {
                var count = await DeleteAndRelatedDataNoSaveAsync<DepartmentEntity>(item);
                if (count <= 0)
                {
                    return Tuple.Create<object, string, string>(null, $"含有依赖数据不能删除：{item}", null);
                }
                var localItem = depts.FirstOrDefault(e => e.Id == item);
                if (localItem != null)
                {
                    depts.Remove(localItem);
                }
            }

            foreach (var item in departments)
            {
                var dept = new DepartmentEntity
                {
                    Code = item.Code,
                    Name = item.Name,
                };

                if (item.Id > 0)
                {
                    var source = depts.Where(e => e.Id == item.ParentId).FirstOrDefault();
                    if (source != null)
                    {
                        dept.ParentId = item.ParentId;
                        dept.FullName = source.FullName + '/' + item.Name;
                        dept.DeptPath = $"{source.DeptPath}{item.ParentId}/";
                    }
                }

                var local = depts.Where(e => (e.Id == item.Id && e.Id > 0) || (e.Code == item.Code)).FirstOrDefault();
                if (local == null)
                {
                    await this.AddAsync<DepartmentEntity, int>(dept);
                }
                else
                {
                    local.Code = item.Code;
                    local.Name = item.Name;

                    dept.Id = local.Id;
                    await this.UpdateAsync(dept);
                }
                this.SueecssCount++;
            }
            await this.CurrentContext.Database.BeginTransactionAsync();

            await this.SaveChangesAsync();

            SueecssCount -= departmentCount;

            foreach (var item in departments)
            {
                item.ParentId = -1;
            }

            var depList = await this.GetAllDepartmentsAsync();

            foreach (var item in departments.Where(e => e.ParentId < 0))
            {
                if (depList.Any(e => e.Id == item.ParentId))
                {
                    item.ParentId = depList.Where(e => e.Id == item.ParentId).Select(e => e.Id).FirstOrDefault();
                }
                else
                {
                    item.ParentId = request.Parent;

                }
                var local = depList.FirstOrDefault(e => e.Code == item.Code);
                if (local != null)
                {
                    item.Id = local.Id;
                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;
                    item.DeptPath = $"{departments.FirstOrDefault(e => e.Id == item.ParentId)?.DeptPath}{item.ParentId}/";

                    var entry = this.CurrentContext.Entry(item);
                    entry.Property(e => e.ParentId).IsModified = true;
                    entry.Property(e => e.Code).IsModified = true;
                    entry.Property(e => e.FullName).IsModified = true;
                    entry.Property(e => e.DeptPath).IsModified = true;
                    entry.Property(e => e.Name).IsModified = true;

                    UpdateRecursive(item.Id, item, departments.AsEnumerable().ToList());
                }
                else
                {
                    item.CreateDate = now;
                    item.CreateUser = profile.Id;

                    item.FullName = departments.FirstOrDefault(e => e.Id == item.ParentId)?.FullName + '/' + item.Name;

                    if (request.Area > 0)
                    {
                        item.Resion = request.Area;
                    }

                    await AddAsync(item);
                }
                this.SueecssCount++;
            }

            await this.CurrentContext.Database.CommitTransactionAsync();

            var log = new LogEntity
            {
                ObjectId = request.Channel,
                State = false,
                Operation = request.Channel == 1 ? "导i入LDAP组织" : "导入企业微信组织",
                ObjectName = nameof(DepartmentEntity),
                LogDateTime = DateTime.Now,
                Platform = ClientEndType.Desktop,
                UserId = profile.Id,
                WhenOccurred = 2,
                Application = 17,
                Description = request.Channel == 1 ? $"{(this.SueecssCount <= 0 ? "导入失败," : "")}共找到{departments?.Count ?? 0}组织，{this.FailureCount}失败，{this.SueecssCount}成功" : "",
            };

            await AddAsync(log);

            return Tuple.Create<object, string, string>(departments, "执行成功", departments is null ? "" : System.Text.Json.JsonSerializer.Serialize(departments));
#endif
        }

        public async Task<List<DepartmentEntity>> GetLdapDepartments(DepartmentSyncRequest request)
        {
            var host = string.Format($"LDAP://{request.Address}");
            var userName = request.UserName;
            var userPassword = request.Password;

            using var searchRoot = new DirectoryEntry(host, userName, userPassword);
            using DirectorySearcher mySearcher = new DirectorySearcher(host)
            {
                SearchRoot = searchRoot,
                Filter = "(&(objectClass=organizationalUnit))"
            };
            mySearcher.PropertiesToLoad.Add("objectClass");
            if (!string.IsNullOrEmpty(request.Root))
            {
                mySearcher.SearchRoot.Path = host + "/" + $"<GUID={request.Root}>";
            }
            try
            {
                mySearcher.SearchScope = SearchScope.OneLevel;
                using var FindAllResult = mySearcher.FindAll();
                var departments = new List<DepartmentEntity>();
                foreach (SearchResult result in FindAllResult)
                {
                    using DirectoryEntry entry = result.GetDirectoryEntry();
                    departments.Add(new DepartmentEntity { Code = entry.Guid.ToString(), Name = entry.Properties["name"][0].ToString() });
                }
                await Task.CompletedTask;

                return departments;
            }
            catch (Exception ex)
            {
                _logger.LogError("get ldap department error ," + ex.Message);
                return null;
            }
        }

        public async Task<List<DepartmentEntity>> GetWorkWeChatDepartments(DepartmentSyncRequest request)
        {
            var client = RestService.For<IWorkWeiXin>(request.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var deptList = new List<DepartmentEntity>();

            int.TryParse(request.Root, out var root);

            var result = await client.GetDepartmentListAsync(request.AccessToken, request.Root);

            if (result.TryGetValue("department", out var list))
            {
                foreach (JToken item in list)
                {
                    var id = item.Value<int>("id");
                    var name = item.Value<string>("name");
                    var parentId = item.Value<int>("parentid");
                    var seq = item.Value<int>("order");

                    var dept = new DepartmentEntity { Id = id, Name = name, ParentId = parentId, Seq = seq };
                    deptList.Add(dept);
                }
            }

            return deptList.Where(e => e.ParentId == root).OrderBy(e => e.Seq).ToList();
        }

        public async Task<List<DepartmentEntity>> GetDingTalkDepartments(DepartmentSyncRequest request)
        {
            var client = RestService.For<IDingTalkApi>(request.ApiHost, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            var deptList = new List<DepartmentEntity>();

            if (string.IsNullOrEmpty(request.Root))
            {
                request.Root = "1";
                var dept = await client.GetDepartmentAsync(request.AccessToken, request.Root);
                var id = dept.Value<int>("id");
                var name = dept.Value<string>("name");
                var parentId = 0;

                var dept1 = new DepartmentEntity { Id = id, Name = name, ParentId = parentId };
                deptList.Add(dept1);

                _logger.LogInformation($"get dingtalk departments , root:{request.Root} , errcode:{dept.Value<int>("errcode")}");

                return deptList;
            }

            var result = await client.GetDepartmentListAsync(request.AccessToken, request.Root, false);


            if (result.TryGetValue("department", out var list))
            {
                foreach (JToken item in list)
                {
                    var id = item.Value<int>("id");
                    var name = item.Value<string>("name");
                    var parentId = item.Value<int>("parentid");

                    var dept = new DepartmentEntity { Id = id, Name = name, ParentId = parentId };
                    deptList.Add(dept);
                }
            }

            _logger.LogInformation($"get dingtalk departments , root:{request.Root} , errcode:{result.Value<int>("errcode")}");

            return deptList.OrderBy(e => e.Seq).ToList();
        }

        public async Task<LogEntity> GetExportLdapLogAsync(Expression<Func<LogEntity, bool>> predicate)
        {
            var log = await CurrentContext.Set<LogEntity>().AsNoTracking().Where(predicate)
                .OrderByDescending(e => e.LogDateTime).FirstOrDefaultAsync();
            return log;
        }
    }
}
