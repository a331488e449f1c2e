/*
 * Declares organization storage over IRepositoryBase: departments and their hierarchy, users,
 * permissions and user-permission links, bulk user import, and department sync from LDAP,
 * WorkWeChat and DingTalk. Each sync source has a pair of members. One fetches department lists
 * for a DepartmentSyncRequest; the other syncs with a UserContext and returns an
 * object-string-string tuple. LDAP alone also has a separate check and a log lookup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Request;
using System.Linq.Expressions;
using System;

namespace Renvevio.Interfaces
{
    public interface IOrganizationRepository : IRepositoryBase
    {
        Task<IList<DepartmentEntity>> GetDepartmentList(Expression<Func<DepartmentEntity, bool>> predicate = null);

        Task<DepartmentEntity> GetDepartmentByIdAsync(int deptId);

        Task<PagingResult<UserEntity>> GetUserList(UserPagingRequest request);

        Task<PagingResult<UserEntity>> GetUserListUnderDeptAndPermission(UserPagingRequest request);

        Task<PagingResult<PermissionEntity>> GetPermissionList(PermissionPagingRequest request);

        /// <summary>
        /// Takes the same request type as GetPermissionList but returns a plain list without the
        /// PagingResult wrapper.
        /// </summary>
        Task<IList<PermissionEntity>> GetPermissions(PermissionPagingRequest request);

        Task AddDepartment(DepartmentEntity department);
        /// <summary>
        /// The bulk overload's parents argument is a dictionary keyed by DepartmentEntity. Each
        /// department key maps to at most one parent entity, and lookups depend on DepartmentEntity
        /// equality.
        /// </summary>
        Task AddDepartment(IList<DepartmentEntity> departments, IDictionary<DepartmentEntity, DepartmentEntity> parents);
        Task UpdateDepartmentName(DepartmentEntity department);
        Task UpdateDepartmentHierarchy(DepartmentEntity entity);
        Task UpdateDepartmentStructure(DepartmentEntity department);

        /// <summary>
        /// The only member here returning void rather than a Task, so there is nothing for the
        /// caller to await.
        /// </summary>
        void DeleteDepartment(DepartmentEntity department);

        Task<IList<DepartmentEntity>> GetDepartment();

        

        /// <summary>
        /// Carries both the add list and the remove list in a single call, with creator as an int
        /// alongside the target id.
        /// </summary>
        Task UpdateUserPermission(int id, IList<int> add, IList<int> remove,int creator);
        Task<IList<int>> FilterUserWithPermission(IList<int> list,int permissionId);
        Task<IList<UserEntity>> GetUser();


        Task ImportUser(IList<UserEntity> entity);

        /// <summary>
        /// Takes an int array, unlike the other list parameters of this interface, which are IList.
        /// </summary>
        Task DeletePermissionList(int[] list);

        Task UpdateDepartment(DepartmentEntity entity);

        #region SyncDepartments

        Task<bool> CheckLdapAsync(DepartmentSyncRequest request);
        /// <summary>
        /// The result tuple holds an object and two strings read as Item1, Item2 and Item3. The
        /// WorkWeChat and DingTalk syncs return the same shape.
        /// </summary>
        Task<Tuple<object, string, string>> SyncDepartmentsFromLDAPAsync(DepartmentSyncRequest request, UserContext profile);
        /// <summary>
        /// Reads one LogEntity by a predicate expression, which has no default here.
        /// </summary>
        Task<LogEntity> GetExportLdapLogAsync(Expression<Func<LogEntity, bool>> predicate);



        #endregion


        /// <summary>
        /// Returns a yes/no answer over permissions matched by a predicate expression.
        /// </summary>
        Task<bool> CheckSystemPermissionAsync(Expression<Func<PermissionEntity, bool>> predicate);
        Task<List<DepartmentEntity>> GetLdapDepartments(DepartmentSyncRequest request);

        // SyncFromWorkWeChat
        Task<Tuple<object, string, string>> SyncDepartmentsFromWorkWeChatAsync(DepartmentSyncRequest request, UserContext profile);
        Task<Tuple<object, string, string>> SyncDepartmentsFromDingTalkAsync(DepartmentSyncRequest request, UserContext profile);
        Task<List<DepartmentEntity>> GetWorkWeChatDepartments(DepartmentSyncRequest request);
        Task<List<DepartmentEntity>> GetDingTalkDepartments(DepartmentSyncRequest request);

    }
}
