/*
 * Paging request for permissions by department include and exclude lists, limits, group and user;
 * the include and exclude lists start empty.
 */
namespace Renvevio.Request
{
    public class PermissionPagingRequest : PagingRequestBase
    {
        public int[] IncludeDeptId { get; set; } = new int[0];

        public int[] ExcludeDeptId { get; set; } = new int[0];

        public int[] Limit { get; set; }

        public int Group { get; set; }

        public int Uid { get; set; }
    }
}
