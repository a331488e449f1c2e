/*
 * Returns one page of users joined to their organization membership rows, optionally narrowed to
 * one department and a text filter. The query is built in stages: join and department filter, then
 * a brief or full projection and filter, then ordering, counting and paging. In full mode, two
 * follow-up queries keyed on the loaded page add permission ids and department names to each user.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using Renvevio.Request;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;

namespace Renvevio.Repository
{
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
        public async Task<PagingResult<UserEntity>> QueryOrgUsers(UserPagingRequest request)
        {
            var query = CurrentContext.Set<UserEntity>().AsQueryable();
            var dues = CurrentContext.Set<UserOrgEntity>().AsQueryable();
            if(request.DeptId > 0)
            {
                // A positive DeptId keeps only membership rows of that department. In both
                // branches a user appears once per matching membership row, so unfiltered results
                // can repeat a user for each department.
                query = query.Join(dues, u => u.Id, d => d.UserId, (u, d) => new{u,d})
                .Where(d => d.d.DeptId == request.DeptId)
                .Select(u => new UserEntity
                {
                    Id = u.u.Id,
                    Name = u.u.Name,
                    LoginName = u.u.LoginName,
                    Password = u.u.Password,
                    Mobile = u.u.Mobile,
                    Email = u.u.Email,
                    State = u.u.State,
                    Avatar = u.u.Avatar,
                    DeptId = u.d.DeptId
                });
            }
            else
            {
                query = query.Join(dues, u => u.Id, d => d.UserId, (u, d) => new UserEntity
                {
                    Id = u.Id,
                    Name = u.Name,
                    LoginName = u.LoginName,
                    Password = u.Password,
                    Mobile = u.Mobile,
                    Email = u.Email,
                    State = u.State,
                    Avatar = u.Avatar,
                    DeptId = d.DeptId
                });
            }

            // Brief mode matches the filter on Name only and keeps just Id and Name, so DeptId is
            // lost and the enrichment below is skipped.
            if(request.Brief != 0)
            {
                if(!string.IsNullOrWhiteSpace(request.Filter)){
                    query = query.Where(u => u.Name.Contains(request.Filter));
                }
                query = query.Select(u =>new UserEntity{
                    Id = u.Id,
                    Name = u.Name
                });
            }
            else
            {
                if(!string.IsNullOrWhiteSpace(request.Filter))
                {
                    query = query.Where(
                        u => u.Name.Contains(request.Filter)
                        || u.LoginName.Contains(request.Filter)
                        || u.Email.Contains(request.Filter)
                        || u.Mobile.Contains(request.Filter)
                    );
                }
            }

            // Ordering by Id gives Skip and Take a stable order across page requests.
            query = query.OrderBy(u => u.Id);

            // The total counts every filtered row before paging, for the paging result.
            int cnt = await query.CountAsync();
            // For example, PageIndex 3 with PageSize 20 skips 40 rows, and PageIndex 0 or 1 clamps
            // the offset to 0.
            int pos = Math.Max(0, (request.PageIndex - 1) * request.PageSize);
            var lst = await query.Skip(pos).Take(request.PageSize).ToListAsync();

            if(request.Brief == 0)
            {
                // These lists only cover the current page, so the follow-up queries stay bounded
                // by PageSize.
                var uids = lst.Select(u => u.Id).Distinct().ToList();
                var depts = lst.Select(u => u.DeptId).Distinct().ToList();

                var perms = await CurrentContext.Set<UserPermissionEntity>().Where(e => uids.Contains(e.UserId)).Select(e => new UserPermissionEntity{
                    UserId = e.UserId, PermissionId = e.PermissionId
                }).ToListAsync();

                var deptEntities = await CurrentContext.Set<DepartmentEntity>().Where(d => depts.Contains(d.Id)).Select(d => new DepartmentEntity{Id = d.Id, Name = d.Name}).ToListAsync();

                foreach(var entity in lst)
                {
                    // A user with no permission rows gets an empty array, and DeptName stays null
                    // when no department matches.
                    entity.Permissions = perms.Where(e => e.UserId == entity.Id).Select(e => e.PermissionId).ToArray();
                    entity.DeptName = deptEntities.FirstOrDefault(e=>e.Id == entity.DeptId)?.Name;
                }

            }

            return new PagingResult<UserEntity>(request.PageIndex, request.PageSize, cnt, lst);
        }        
    }
}
