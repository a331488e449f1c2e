/*
 * Handles permission queries for the organization repository. It reads permissions together with
 * their role and department names, deletes permissions along with the user and template links that
 * point to them, and checks for permissions on negative department ids. Each query joins
 * permissions to roles, and the removal builds deferred queries that it hands to RemoveRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Renvevio.DomainModels;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Renvevio.Interfaces;
using System.Runtime.CompilerServices;
using Renvevio.Request;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public async Task<IList<PermissionEntity>> GetPermissionsAsync(PermissionPagingRequest request)
        {

            var permissionQuery = CurrentContext.Set<PermissionEntity>().AsQueryable();
            var deptQuery = CurrentContext.Set<DepartmentEntity>().AsQueryable();
            var roleQuery = CurrentContext.Set<RoleEntity>().AsQueryable();

            // These are inner joins, so a permission whose role or department row is missing drops
            // out. Each match becomes a new PermissionEntity that carries the names.
            var query = permissionQuery.Join(roleQuery, p => p.RoleId, r => r.Id, (p, r) => new { p, r })
                .Join(deptQuery, h => h.p.DeptId, d => d.Id,
                (h, d) => new PermissionEntity
                {
                    Id = h.p.Id,
                    RoleId = h.p.RoleId,
                    DeptId = h.p.DeptId,
                    RoleName = h.r.Name,
                    DeptName = d.Name,
                    DeptFullName = d.FullName
                });
            if(request.Limit == null)
            {
                // The null Limit is replaced on the caller's request object. The Contains filter
                // below then matches nothing, so the result is an empty list.
                request.Limit = new int[] {};
            }
            return await query.Where(p => request.Limit.Contains( p.Id)).OrderBy(p => p.Id).ToListAsync();

        }


        public async Task RemovePermissionAsync(int[] list)
        {
            if(list !=null && list.Any())
            {
                var roleQuery = EntityQuery<RoleEntity>();

                // Only ids from the list whose DeptId is not -1, or whose role has Type 0, are
                // selected. Ids that fail this test are still counted in the log line.
                var permissionDelete = EntityQuery<PermissionEntity>().Join(roleQuery, p => p.RoleId, r => r.Id, (p, r) => new { p, r })
                    .Where(h => list.Contains(h.p.Id) && (h.p.DeptId!= -1 || h.r.Type ==0))
                    .Select(h => h.p);

                var lst = CurrentContext.Set<UserPermissionEntity>().Where(p => permissionDelete.Select(d => d.Id).Contains(p.PermissionId));
                var tlst = CurrentContext.Set<TemplatePermissionEntity>().Where(e => permissionDelete.Select(d => d.Id).Contains(e.PermissionId));
                // Template links are queued first, then user links, then the permissions. Each
                // uses a stub entity that carries only the Id.
                RemoveRange(tlst.Select(e => new TemplatePermissionEntity { Id = e.Id }));
                RemoveRange(lst.Select(e => new UserPermissionEntity { Id = e.Id }));
                RemoveRange(permissionDelete.Select(e => new PermissionEntity { Id = e.Id }));
                _logger.LogInformation($"remove {list.Count()} entity {typeof(PermissionEntity)} ,identity =  {string.Join(',', list)}");

            }
           
            // Nothing is awaited, so the method completes synchronously.
            await Task.CompletedTask;

        }

        /// <summary>
        /// 是否存在跨部门权限
        /// </summary>
        public async Task<bool> AnyPermissionAsync(Expression<Func<PermissionEntity, bool>> predicate)
        {
            var roleQuery = EntityQuery<RoleEntity>();
            // Only permissions with a negative DeptId on a role of Type above zero are considered
            // before the caller's predicate is applied.
            return await EntityQuery<PermissionEntity>().Join(roleQuery, p => p.RoleId, r => r.Id, (p, r) => new { p, r })
                   .Where(h => h.r.Type > 0 && h.p.DeptId < 0)
                   .Select(h => h.p).AnyAsync(predicate);
        }
    }
}
