/*
 * Paging request for workflow tasks by sub type, type, user, owner and class filters.
 */
namespace Renvevio.Request
{
    public class WorkflowTaskPagingRequest : PagingRequestBase
    {
        public int SubType { get; set; }

        /// <summary>
        /// Type defaults to an empty string, not null.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        public int Uid { get; set; }

        public int Owner { get; set; }

        private string[] _classFilter = new string[0];

        public string[] ClassFilters
        {
            get => _classFilter;
            // A null array, an empty array or an array starting with an empty item becomes empty,
            // so the getter never returns null.
            set => _classFilter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }
    }
}
