namespace Renvevio.Request
{
    /// <summary>
    /// User paging; Brief defaults to 1.
    /// </summary>
    public class UserPagingRequest : PagingRequestBase
    {
        public int Brief { get; set; } = 1;
        public int DeptId { get; set; }

        public int PermissionId { get; set; }

        public int[] ExcludeDeptId { get; set; }

        /// <summary>
        /// Users of any of these departments only (the user list); empty or null lists everyone.
        /// </summary>
        public int[] DeptIds { get; set; }

        public string Fields { get; set; }

        /// <summary>
        /// For the users under a permission: Department lists every holder, User only holders in
        /// the DeptId department and below.
        /// </summary>
        public Renvevio.Models.Structs.EntityType Type { get; set; }

    }
}
