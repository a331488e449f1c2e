/*
 * Base for the paging requests, holding page number, page size, sort and filter text.
 */
namespace Renvevio.Request
{
    public class PagingRequestBase
    {
        public int PageIndex { get; set; } = 1;
        private const int MaxPageSize=100;

        private int _pageSize = 10;

        public int PageSize
        {
            get => _pageSize;
            // Sizes above 100 become 100 and sizes below 1 become 10, so 250 gives 100 and 0 gives
            // 10.
            set => _pageSize = (value > MaxPageSize) ? MaxPageSize : (value < 1) ? 10 : value;
        }
        private string _sort = string.Empty;

        public string Sort
        {
            get => _sort;
            // Null or blank text becomes empty, and other text is trimmed.
            set => _sort = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private string _filter = string.Empty;

        public string Filter
        {
            get => _filter;
            set => _filter = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
