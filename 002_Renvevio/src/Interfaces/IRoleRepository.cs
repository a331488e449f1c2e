/*
 * Declares role storage over IRepositoryBase. It adds and deletes roles and lists them paged,
 * unpaged or by department id. It also lists the permissions and departments tied to a role, sets
 * a role's department ids and updates a role's position.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;

namespace Renvevio.Interfaces
{
    public interface IRoleRepository : IRepositoryBase
    {
        //提供新增删除
        Task AddRole(RoleEntity entity);
        Task DeleteRole(RoleEntity entity);
        Task<IList<RoleEntity>> GetRoles(int deptId);
        Task<PagingResult<PermissionEntity>> GetRolePermissionList(RolePagingRequest request);

        Task<PagingResult<PermissionEntity>> GetRoleDepartmentList(RolePagingRequest request);

        /// <summary>
        /// Takes the role id with the whole department id list in one call.
        /// </summary>
        Task UpdateRoleDepartments(int id, IList<int> depts);

        Task<PagingResult<RoleEntity>> GetRoleList(RolePagingRequest request);

        Task<IList<RoleEntity>> GetRoleListNoPage(RolePagingRequest request);
        Task UpdateRolePositionAsync(RoleEntity entity);
        Task<IList<RoleEntity>> GetRoles();
    }
}
