/*
 * Paging request for workflow instances by user, owner, workflow, folders, creator and type, with
 * class filters that are never null.
 */
namespace Renvevio.Request
{
    public class WorkflowInstancePagingRequest : PagingRequestBase
    {
        public int Uid { get; set; }

        public int Owner { get; set; }

        public int WorkFlowId { get; set; }

        public string Folder { get; set; }

        public string[] Folders { get; set; }

        public string Creator { get; set; }

        /// <summary>
        /// Type starts as an empty string, not null.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        //-1 所属全部实例 1 本人发起的实例 2 本人参与的实例 4 本人可监控的实例 8 本人办理过的实例 16 被委托实例
        private string[] _classFilter = new string[0];

        public string[] ClassFilters
        {
            get => _classFilter;
            // A null array, an empty array or an array starting with an empty item becomes empty.
            set => _classFilter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }
    }
}
