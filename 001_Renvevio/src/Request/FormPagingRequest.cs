/*
 * Paging request for form data with a template id and two string-array filter lists.
 */
namespace Renvevio.Request
{
    public class FormPagingRequest : PagingRequestBase
    {
        public int TemplateId { get; set; }

        private string[] _classFilter = new string[0];

        public string[] ClassFilters
        {
            get => _classFilter;
            // A null array, an empty array or an array whose first item is empty becomes an empty
            // array, so the getter never returns null. For example, ["", "a"] is dropped whole.
            set => _classFilter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0]))
                ? value
                : new string[0];
        }

        private string[] _filter = new string[0];

        public string[] Filters
        {
            get => _filter;
            set => _filter = (value != null &&
                       System.Linq.Enumerable.Any(value) &&
                       !string.IsNullOrEmpty(value[0])) 
                ? value
                : new string[0];
        }
    }
}
