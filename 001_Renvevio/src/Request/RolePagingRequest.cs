/*
 * Paging request for roles by page type, role id and department.
 */
namespace Renvevio.Request
{
    public class RolePagingRequest : PagingRequestBase
    {
        public int PageType { get; set; } = -1;//管理角色分页 -1:角色管理变量角色 0：角色管理固定角色

        public int RoleId { get; set; }

        public int DeptId { get; set; }
    }
}
