/*
 * Stores and queries roles and the permission rows that link each role to departments, through the
 * Entity Framework Core context supplied by the base class. New roles get a generated Id and the
 * next sequence number within their owner. Deleting a role, or dropping departments from it,
 * removes the dependent user-permission and template-permission rows first, then the permission
 * rows, then the role. The read methods build one query, count it, then page it, returning
 * projected entities that carry only the fields each list needs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.Interfaces;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public class RoleRepository : RepositoryBase, IRoleRepository
    {
        public RoleRepository(ILogger<RoleRepository> logger, IDbContextProvider provider) : base(logger, provider)
        {
        }

        /// <summary>
        /// Seq becomes one past the highest Seq among roles with the same Owner; with existing
        /// values 0 and 3 the new role gets 4, and with no sibling FirstOrDefaultAsync yields 0, so
        /// the first role gets 1.
        /// </summary>
        public async Task AddRole(Renvevio.DomainModels.RoleEntity entity)
        {
            var generator = this.CreateGenerator<Renvevio.DomainModels.RoleEntity>();
            entity.Id = await generator.NextAsync();

            int lastSeq = await EntityQuery<Renvevio.DomainModels.RoleEntity>()
                .Where(e => e.Owner == entity.Owner)
                .OrderByDescending(d => d.Seq)
                .Select(d => d.Seq)
                .FirstOrDefaultAsync();
            entity.Seq = ++lastSeq;

            Add(entity);
        }

        /// <summary>
        /// Removal runs from the leaves inward: user-permission and template-permission links, then
        /// the role's permission rows, then the role itself, so nothing is left pointing at a
        /// removed permission.
        /// </summary>
        public async Task DeleteRole(Renvevio.DomainModels.RoleEntity entity)
        {
            // 级联删除权限表
            var permissionList = await CurrentContext.Set<Renvevio.DomainModels.PermissionEntity>().Where(p => p.RoleId == entity.Id).ToListAsync();
            var permissionIdList = permissionList.Select(e => e.Id).ToList();
            // With no permission rows there is nothing to match, so both link queries are skipped.
            if (permissionIdList.Any())
            {
                var userPermissionList = CurrentContext.Set<Renvevio.DomainModels.UserPermissionEntity>().Where(p => permissionIdList.Contains(p.PermissionId));
                var templatePermissionList = CurrentContext.Set<Renvevio.DomainModels.TemplatePermissionEntity>().Where(e => permissionIdList.Contains(e.PermissionId));

                // Links are removed through new entities holding only the Id, so the full rows are
                // never loaded.
                RemoveRange(userPermissionList.Select(e => new Renvevio.DomainModels.UserPermissionEntity() { Id = e.Id }));
                RemoveRange(templatePermissionList.Select(e => new Renvevio.DomainModels.TemplatePermissionEntity() { Id = e.Id }));
            }

            RemoveRange(permissionList);

            Remove(entity);
            _logger.LogInformation($"remove 1 entity {typeof(Renvevio.DomainModels.RoleEntity)} ,identity =  {entity.Id}");
        }

        public async Task<System.Collections.Generic.IList<Renvevio.DomainModels.RoleEntity>> GetRoles(int deptId)
        {
            // A deptId of 0 means all roles as full entities ordered by Seq. Any other value
            // returns only roles that have a permission row for that department, with just Id,
            // Name and State and no set order.
            if (deptId == 0)
                return await CurrentContext.Set<Renvevio.DomainModels.RoleEntity>().OrderBy(r => r.Seq).ToListAsync();

            var roleQuery = CurrentContext.Set<Renvevio.DomainModels.PermissionEntity>().Where(p => p.DeptId == deptId).Select(p => p.RoleId);
            return await CurrentContext.Set<Renvevio.DomainModels.RoleEntity>()
                .Where(r => roleQuery.Contains(r.Id))
                .Select(r => new Renvevio.DomainModels.RoleEntity() { Id = r.Id, Name = r.Name, State = r.State })
                .ToListAsync();
        }

        /// <summary>
        /// 根据角色查询授权的部门列表
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.PermissionEntity>> GetRolePermissionList(Renvevio.Request.RolePagingRequest request)
        {
            // DeptName comes from the department's Name here, while GetRoleDepartmentList fills it
            // from FullName.
            int total;
            var query = from d in CurrentContext.Set<Renvevio.DomainModels.DepartmentEntity>()
                        join p in CurrentContext.Set<Renvevio.DomainModels.PermissionEntity>() on d.Id equals p.DeptId
                        where p.RoleId == request.RoleId
                        select new Renvevio.DomainModels.PermissionEntity()
                        {
                            Id = p.Id,
                            RoleId = p.RoleId,
                            DeptId = d.Id,
                            DeptName = d.Name,
                            DeptFullName = d.FullName,
                        };

            query = query.OrderBy(u => u.Id);

            total = await query.CountAsync();

            // A page index below 1 clamps to offset 0; for PageIndex 3 and PageSize 20 the offset
            // is 40.
            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var list = await query.Skip(skip).Take(request.PageSize).AsNoTracking().ToListAsync();
            return new Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.PermissionEntity>(request.PageIndex, request.PageSize, total, list);
        }

        /// <summary>
        /// 获取角色的部门表，不分页
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.PermissionEntity>> GetRoleDepartmentList(Renvevio.Request.RolePagingRequest request)
        {
            int total;
            var query = from p in CurrentContext.Set<Renvevio.DomainModels.PermissionEntity>().AsQueryable()
                        join d in CurrentContext.Set<Renvevio.DomainModels.DepartmentEntity>().AsQueryable() on p.DeptId equals d.Id
                        where p.RoleId == request.RoleId
                        select new Renvevio.DomainModels.PermissionEntity()
                        {
                            Id = p.Id,
                            RoleId = request.RoleId,
                            RoleName = string.Empty,
                            DeptId = d.Id,
                            DeptName = d.FullName,
                            Code = d.Code,
                        };

            // The filter applies to the projected DeptName, which holds the department's FullName.
            // When the context's SqlLikeRegex matches the filter, the text goes to SQL LIKE as its
            // own pattern; otherwise it is a plain substring match.
            Expression<Func<Renvevio.DomainModels.PermissionEntity, bool>> selectExp;
            selectExp = e => true;
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                if (this.DbContextProvider.Context.SqlLikeRegex().IsMatch(request.Filter))
                    selectExp = e => EF.Functions.Like(e.DeptName, request.Filter);
                else
                    selectExp = e => e.DeptName.Contains(request.Filter);
            }
            query = query.Where(selectExp);

            query = query.OrderBy(e => e.Id);
            total = await query.CountAsync();

            System.Collections.Generic.List<DomainModels.PermissionEntity> list;
            // A negative PageType pages the results. Any other value returns every row and
            // rewrites the request's PageIndex to 1 and PageSize to the total, or 1 when empty, so
            // the result describes a single page; the caller's request object is changed.
            if (request.PageType < 0)
            {
                var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
                list = await query.Skip(skip).Take(request.PageSize).ToListAsync();
            }
            else
            {
                list = await query.ToListAsync();
                request.PageIndex = 1;
                request.PageSize = total > 0 ? total : 1;
            }

            foreach (var entity in list)
            {
                // Codes that parse as a GUID are shown as the fixed label "自动生成" instead of the
                // raw value.
                if (Guid.TryParse(entity.Code, out var _))
                    entity.Code = "自动生成";
            }

            return new Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.PermissionEntity>(request.PageIndex, request.PageSize, total, list);
        }

        public async Task UpdateRoleDepartments(int id, IList<int> depts)
        {
            var userAccessor = DbContextProvider.GetService<IUserContextAccessor>();
            // With no current user context the creator is recorded as 0.
            var creator = userAccessor.UserContext?.Id ?? 0;

            var rolePermissionList = CurrentContext.Set<Renvevio.DomainModels.PermissionEntity>().Where(p => p.RoleId == id);

            // add
            var addPart = depts.Except(rolePermissionList.Select(p => p.DeptId.Value)).ToList();
            if (addPart.Any())
            {
                var now = DateTime.Now;
                // The generator is sized to the number of new rows, and every new row shares one
                // creation timestamp.
                var generator = CreateGenerator<DomainModels.PermissionEntity>(addPart.Count);
                var addList = addPart.Select(dept => new DomainModels.PermissionEntity()
                {
                    Id = generator.Next(),
                    DeptId = dept,
                    RoleId = id,
                    CreateUser = creator,
                    CreateDate = now,
                });
                AddRange(addList);
            }

            // del
            var delPart = rolePermissionList.Where(p => !depts.Contains(p.DeptId.Value));
            // Ids of the permissions being dropped are loaded once, and both link-table queries
            // filter on that list.
            var permissionList = await delPart.Select(e => e.Id).ToListAsync();
            var templatePermissionList = CurrentContext.Set<Renvevio.DomainModels.TemplatePermissionEntity>().Where(e => permissionList.Contains(e.PermissionId));

            var userPermissionList = CurrentContext.Set<Renvevio.DomainModels.UserPermissionEntity>().AsQueryable();
            userPermissionList = userPermissionList.Where(e => permissionList.Contains(e.PermissionId));
            RemoveRange(userPermissionList.Select(e => new Renvevio.DomainModels.UserPermissionEntity() { Id = e.Id }));
            RemoveRange(templatePermissionList.Select(e => new Renvevio.DomainModels.TemplatePermissionEntity() { Id = e.Id }));
            // Permissions are passed last, after the user and template links that reference them.
            RemoveRange(delPart.Select(p => new Renvevio.DomainModels.PermissionEntity() { Id = p.Id }));
        }

        public async Task<Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.RoleEntity>> GetRoleList(RolePagingRequest request)
        {
            var query = CurrentContext.Set<Renvevio.DomainModels.RoleEntity>().AsQueryable();

            // The filter is a substring match on Name; blank or whitespace filters return every
            // role.
            if (!string.IsNullOrWhiteSpace(request.Filter))
            {
                query = query.Where(e => e.Name.Contains(request.Filter));
            }

            query = query.OrderBy(e => e.Seq);
            query = query.Select(e => new Renvevio.DomainModels.RoleEntity()
            {
                Id = e.Id,
                Name = e.Name,
                State = e.State,
                Seq = e.Seq
            });

            // The count runs before Skip and Take, so total covers all matching roles, not just
            // the page.
            var total = await query.CountAsync();

            var skip = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var list = await query.Skip(skip).Take(request.PageSize).ToListAsync();
            return new Renvevio.DomainModels.PagingResult<Renvevio.DomainModels.RoleEntity>(request.PageIndex, request.PageSize, total, list);
        }

        public async Task<IList<Renvevio.DomainModels.RoleEntity>> GetRoleListNoPage(RolePagingRequest request)
        {
            // Any positive Type maps to int.MinValue, so those roles come first, then the rest by
            // Type ascending, each group by Seq; for types 2, 0 and -1 the order is 2, -1, 0.
            var query = CurrentContext.Set<Renvevio.DomainModels.RoleEntity>().AsQueryable()
                .OrderBy(e => e.Type > 0 ? int.MinValue : e.Type)
                .ThenBy(e => e.Seq)
                .Select(e => new Renvevio.DomainModels.RoleEntity()
                {
                    Id = e.Id,
                    Name = e.Name,
                    State = e.State,
                    Seq = e.Seq,
                    Type = e.Type,
                });

            return await query.ToListAsync();
        }

        public async Task UpdateRolePositionAsync(Renvevio.DomainModels.RoleEntity entity)
        {
            // Siblings are the owner's other roles, taken in their current Seq order.
            var list = await EntityQuery<Renvevio.DomainModels.RoleEntity>(true).Where(e => e.Id != entity.Id && e.Owner == entity.Owner).OrderBy(d => d.Seq).ToListAsync();

            var seq = 0;
            // A negative target position clamps to 0.
            entity.Seq = Math.Max(0, entity.Seq);
            foreach (var role in list)
            {
                // Siblings are renumbered from 0 while skipping the slot the moved role takes.
                // With target 1 and siblings A, B, C, they become 0, 2 and 3. A target past the
                // end leaves the siblings at 0..n-1 and the role keeps its larger Seq.
                if (seq == entity.Seq)
                    seq++;

                role.Seq = seq++;
            }
        }

        public async Task<IList<Renvevio.DomainModels.RoleEntity>> GetRoles()
        {
            // Returns every role as a full entity, with no filter or ordering.
            return await CurrentContext.Set<Renvevio.DomainModels.RoleEntity>().ToListAsync();
        }
    }
}
