/*
 * Paging request for one view id with a string filter list that is never null.
 */
namespace Renvevio.Request
{
    public class ViewPagingRequest : PagingRequestBase
    {
        public int Id { get; set; }

        private string[] _filter = new string[0];

        public string[] Filters
        {
            get => _filter;
            // If the first item is empty, the whole list becomes empty.
            set => _filter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }
    }
}
