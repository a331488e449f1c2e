using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using Microsoft.Extensions.Logging;

using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public OrganizationRepository(ILogger<OrganizationRepository> logger, IDbContextProvider provider) : base(logger, provider) { }

        public async Task<IList<DepartmentEntity>> GetDepartmentList(Expression<Func<DepartmentEntity, bool>> predicate = null)
        {
            var query = CurrentContext.Set<DepartmentEntity>().AsNoTracking();
            if (predicate != null)
            {
                query = query.Where(predicate);
            }
            // Results are grouped by parent, and within each group ordered by Seq, which is the
            // display order among siblings.
            return await query.OrderBy(e => e.ParentId).ThenBy(e => e.Seq).ToListAsync();
        }
        public async Task<DepartmentEntity> GetDepartmentByIdAsync(int deptId)
        {
            return await CurrentContext.Set<DepartmentEntity>().AsQueryable()
                                       .FirstOrDefaultAsync(e => e.Id == deptId);
        }

        public async Task<PagingResult<UserEntity>> GetUserList(UserPagingRequest request)
        {
            // The department's users, paged and filtered as the request says, are read by
            // QueryOrgUsers (OrganizationRepository.UserQuery.cs); this copy's SearchAsync/PagingParam
            // exist nowhere.
            return await QueryOrgUsers(request);
#if REPEATED_PIECE
            IQueryable<UserEntity> baseQuery = from user in CurrentContext.Set<UserEntity>()
                                               select new UserEntity
                                               {
                                                   Id = user.Id,
                                                   LoginName = user.LoginName,
                                                   Email = user.Email,
                                                   Mobile = user.Mobile,
                                                   Name = user.Name
                                               };
            return await baseQuery.SearchAsync(request.Filter, request.PagingParam);
#endif
        }
        public async Task<PagingResult<UserEntity>> GetUserListUnderDeptAndPermission(UserPagingRequest request)
        {
            IQueryable<UserEntity> baseQuery = null;
            IQueryable<UserPermissionEntity> innerQuery = from user in CurrentContext.Set<UserEntity>()
                                                          join up in CurrentContext.Set<UserPermissionEntity>()
                                                              on user.Id equals up.UserId
                                                          where up.PermissionId == request.PermissionId
                                                          select up;
            // Other Type values leave baseQuery null, and the SearchAsync call on it then fails.
            if (request.Type == Models.Structs.EntityType.Department)
            {
                baseQuery = from user in CurrentContext.Set<UserEntity>()
                            join p in innerQuery
                                on user.Id equals p.UserId
                            select new UserEntity
                            {
                                Id = user.Id,
                                LoginName = user.LoginName,
                                Email = user.Email,
                                Mobile = user.Mobile,
                                Name = user.Name
                            };
            }
            else if (request.Type == Models.Structs.EntityType.User)
            {
                var deptPath = await CurrentContext.Set<DepartmentEntity>().Where(e => e.Id == request.DeptId).Select(e => e.DeptPath).FirstOrDefaultAsync();
                baseQuery = from up in innerQuery
                            join user in CurrentContext.Set<UserEntity>()
                                on up.UserId equals user.Id
                            join uo in CurrentContext.Set<UserOrgEntity>()
                                on user.Id equals uo.UserId
                            join dept in CurrentContext.Set<DepartmentEntity>().AsQueryable()
                                on uo.DeptId equals dept.Id
                            where dept.DeptPath.StartsWith(deptPath)
                            select new UserEntity
                            {
                                Id = user.Id,
                                LoginName = user.LoginName,
                                Email = user.Email,
                                Mobile = user.Mobile,
                                Name = user.Name
                            };
            }
            return await SearchAsync(baseQuery.Where(e => request.Filter == string.Empty || e.Name.Contains(request.Filter)), request);
        }

        public async Task<PagingResult<PermissionEntity>> GetPermissionList(PermissionPagingRequest request)
        {
            IQueryable<PermissionEntity> baseQuery = from permission in CurrentContext.Set<PermissionEntity>()
                                                     join role in CurrentContext.Set<RoleEntity>() on permission.RoleId equals role.Id
                                                     join dept in CurrentContext.Set<DepartmentEntity>() on permission.DeptId equals dept.Id
                                                     select new PermissionEntity
                                                     {
                                                         Id = permission.Id,
                                                         RoleId = permission.RoleId, RoleName = role.Name,
                                                         DeptId = permission.DeptId, DeptName = dept.Name, DeptFullName = dept.FullName
                                                     };
            return await SearchAsync(baseQuery, request);
        }
        public async Task<IList<PermissionEntity>> GetPermissions(PermissionPagingRequest request)
        {
            IQueryable<UserPermissionEntity> innerQuery = from user in CurrentContext.Set<UserEntity>()
                                                          join up in CurrentContext.Set<UserPermissionEntity>()
                                                              on user.Id equals up.UserId
                                                          where user.Id == request.Uid
                                                          select up;
            IQueryable<PermissionEntity> baseQuery = from permission in CurrentContext.Set<PermissionEntity>()
                                                     join up in innerQuery
                                                         on permission.Id equals up.PermissionId
                                                     join role in CurrentContext.Set<RoleEntity>() on permission.RoleId equals role.Id
                                                     join dept in CurrentContext.Set<DepartmentEntity>() on permission.DeptId equals dept.Id
                                                     select new PermissionEntity
                                                     {
                                                         Id = permission.Id,
                                                         RoleId = permission.RoleId, RoleName = role.Name,
                                                         DeptId = permission.DeptId, DeptName = dept.Name, DeptFullName = dept.FullName
                                                     };
            return await baseQuery.ToListAsync();
        }
        public async Task AddDepartment(DepartmentEntity entity)
        {
            IValueGenerator<int> generator = CreateGenerator<DepartmentEntity>(1);
            entity.Id = await generator.NextAsync();

            var query = EntityQuery<DepartmentEntity>(false);
            var parent = await query.Where(e => e.Id == entity.ParentId).FirstOrDefaultAsync();

            // The parent must exist. With no match, parent is null and the dereference throws
            // before anything is added.
            entity.FullName = parent.FullName + '/' + entity.Name;
            // DeptPath is the parent's path plus this Id and a trailing slash, for example "1/5/"
            // plus Id 12 gives "1/5/12/". The Id must therefore be generated before this line.
            entity.DeptPath = parent.DeptPath + entity.Id + '/';

            if (string.IsNullOrWhiteSpace(entity.Code))
            {
                entity.Code = Guid.NewGuid().ToString();
            }

            // An empty sibling set gives maxSeq 0, so the first child gets Seq 1.
            var maxSeq = await query.Where(d => d.ParentId == entity.ParentId).OrderByDescending(d => d.Seq).Select(d => d.Seq).FirstOrDefaultAsync();
            entity.Seq = (maxSeq ?? 0) + 1;

            await AddAsync(entity);
        }
        public async Task AddDepartment(IList<DepartmentEntity> departments, IDictionary<DepartmentEntity, DepartmentEntity> parents)
        {
            DateTime now = DateTime.Now;
            // The generator is sized to the batch so that every department in the list gets its
            // own Id.
            IValueGenerator<int> generator = CreateGenerator<DepartmentEntity>(departments.Count);
            IDictionary<DepartmentEntity, IList<DepartmentEntity>> relation = new Dictionary<DepartmentEntity, IList<DepartmentEntity>> { };
            foreach (var entity in departments)
            {
                entity.Id = await generator.NextAsync();
                entity.CreateDate = now;
                // Departments missing from the parents map keep their current ParentId and are
                // never placed in the relation map.
                if (parents.TryGetValue(entity, out var parent))
                {
                    if (relation.TryGetValue(parent, out IList<DepartmentEntity> value))
                    {
                        value.Add(entity);
                    }
                    else
                    {
                        relation.Add(parent, new List<DepartmentEntity> { entity });
                    }
                }
            }

            // Each pass assigns paths to children whose parent already has a non-zero ParentId, so
            // a chain of new departments resolves one level per pass. The loop ends when the map
            // is empty, or when only parents with ParentId 0 remain, which no further pass can
            // reduce.
            while (relation.Keys.Any())
            {
                DbSet<DepartmentEntity> departmentSet = CurrentContext.Set<DepartmentEntity>();
                // Keys are copied with ToList because entries are removed from the map inside the
                // loop. Parents with ParentId 0 are skipped until an earlier pass gives them a
                // place in the tree.
                foreach (var item in relation.Keys.Where(d => d.ParentId != 0).OrderBy(d => d.ParentId).ToList())
                {
                    IList<DepartmentEntity> children = relation[item];
                    //这里是从数据库取最小seq，跟后面处理分开
                    //坑：如果新增项存在排序号冲突，数据库没有重新排序的情况
                    int seq = await departmentSet.Where(d => d.ParentId == item.Id).CountAsync();
                    foreach (var child in children)
                    {
                        // A child gets the parent's Id, FullName and DeptPath here, and that lets
                        // the child act as a resolvable parent in a later pass.
                        child.ParentId = item.Id;
                        child.FullName = item.FullName + '/' + child.Name;
                        child.DeptPath = item.DeptPath + child.Id + '/';
                        child.Seq = ++seq;
                    }
                    _ = relation.Remove(item);
                }

                if (relation.Keys.Any())
                {
                    if (relation.Keys.All(d => d.ParentId == 0))
                    {
                        _logger.LogWarning($"新增部门剩余{relation.Count}项无法继续消减，请检查输入数据");
                        return;
                    }
                }
            }

            // Only departments that got a parent are inserted. Entries left with ParentId 0 are
            // dropped, both after the warning and when they never appeared in the parents map.
            await AddRangeAsync(from d in departments where d.ParentId != 0 select d);
        }

        public async Task UpdateDepartmentName(DepartmentEntity department)
        {
            var parent = await FindAsync<DepartmentEntity>(department.ParentId);
            // A department with no stored parent is treated as a root, so its FullName is just its
            // Name.
            department.FullName = parent == null ? department.Name : (parent.FullName + "/" + department.Name);
            Update(department);
        }
        public async Task UpdateDepartmentHierarchy(DepartmentEntity entity)
        {
            List<DepartmentEntity> siblings = await (from d in CurrentContext.Set<DepartmentEntity>().AsQueryable()
                                                     where d.ParentId == entity.ParentId && d.Id != entity.Id
                                                     orderby d.Seq
                                                     select d).ToListAsync();
            // Siblings are renumbered from 0 in their current order, skipping the slot requested
            // for entity. For example, with siblings A, B, C and entity.Seq 1, the result is A=0,
            // entity=1, B=2, C=3.
            int start = 0;
            // Negative positions are treated as the first slot.
            entity.Seq = Math.Max(0, entity.Seq ?? 0);
            foreach (var dept in siblings)
            {
                if (start == entity.Seq) { start++; }
                dept.Seq = start++;
                // Only Seq is marked as changed, which keeps the renumbering from rewriting other
                // sibling columns.
                CurrentContext.Entry(dept).Property(e => e.Seq).IsModified = true;
            }
            // A requested position past the end is clamped to the last slot, so a Seq of 9 among 3
            // siblings becomes 3.
            entity.Seq = Math.Min(start, entity.Seq.Value);
            var entry = CurrentContext.Entry(entity);
            entry.Property(e => e.Seq).IsModified = true;
            // ParentId is also marked so that moving a department to a new parent is saved
            // together with its new position.
            entry.Property(e => e.ParentId).IsModified = true;
        }
        public async Task UpdateDepartmentStructure(DepartmentEntity department)
        {
            // A negative Id makes the department its own starting point for the walk. Otherwise
            // the walk starts from its parent.
            int root = department.Id < 0 ? department.Id : department.ParentId ?? department.Id;
            // The projection loads only the tree columns for every department, so the recursive
            // walk needs no further queries.
            var departments = await CurrentContext.Set<DepartmentEntity>().AsQueryable().Select(e => new DepartmentEntity
            {
                Id = e.Id,
                ParentId = e.ParentId,
                Name = e.Name,
                FullName = e.FullName,
                DeptPath = e.DeptPath
            }).ToListAsync();

            UpdateRecursive(department.Id, departments.FirstOrDefault(e => e.Id == root), departments);
            // The department itself is the tracked entity the caller saves: it takes its own new place too.
            var self = departments.First(e => e.Id == department.Id);
            (department.FullName, department.DeptPath) = (self.FullName, self.DeptPath);
        }
        public void DeleteDepartment(DepartmentEntity department)
        {
            Remove(department);
            _logger.LogInformation($"remove 1 entity {typeof(DepartmentEntity)} ,identity =  {department.Id}");
        }
        public async Task<IList<DepartmentEntity>> GetDepartment()
        {
            return await CurrentContext.Set<DepartmentEntity>().ToListAsync();
        }

        public async Task UpdateUserPermission(int id, IList<int> add, IList<int> remove, int creator)
        {
            IQueryable<UserPermissionEntity> query = CurrentContext.Set<UserPermissionEntity>().AsQueryable();
            query = query.Where(p => p.PermissionId == id);
            List<int> users = await query.Select(p => p.UserId).ToListAsync();
            // Users who already hold the permission are not added again, and users who do not hold
            // it are not removed. Duplicate ids in add are collapsed by Except.
            add = add.Except(users).ToList();
            remove = remove.Intersect(users).ToList();
            if (add.Count > 0)
            {
                DateTime now = DateTime.Now;
                IValueGenerator<int> generator = CreateGenerator<UserPermissionEntity>(add.Count);
                AddRange(add.Select(uid => new UserPermissionEntity
                {
                    Id = generator.Next(),
                    UserId = uid,
                    PermissionId = id,
                    CreateUser = creator,
                    CreateDate = now
                }));
            }
            if (remove.Count > 0)
            {
                // The query is narrowed to the permission's rows for the removed users only, and
                // those rows are loaded before they are removed.
                query = query.Where(p => remove.Contains(p.UserId));
                RemoveRange(query.AsEnumerable());
            }
        }
        public async Task<IList<int>> FilterUserWithPermission(IList<int> list, int permissionId)
        {
            return await (from up in CurrentContext.Set<UserPermissionEntity>().AsQueryable()
                          where up.PermissionId == permissionId && list.Contains(up.UserId)
                          select up.UserId).ToListAsync();
        }

        public async Task<IList<UserEntity>> GetUser()
        {
            return await CurrentContext.Set<UserEntity>().ToListAsync();
        }

        // One page of the query (PageIndex counts from 1, as in QueryOrgUsers), with the total.
        private static async Task<PagingResult<T>> SearchAsync<T>(IQueryable<T> query, PagingRequestBase paging) where T : class
        {
            var total = await query.CountAsync();
            var skip = Math.Max(0, (paging.PageIndex - 1) * paging.PageSize);
            var items = await query.Skip(skip).Take(paging.PageSize).ToListAsync();
            return new PagingResult<T>(paging.PageIndex, paging.PageSize, total, items);
        }
    }
}
