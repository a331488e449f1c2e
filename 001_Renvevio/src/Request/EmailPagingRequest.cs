/*
 * Paging request filtered by report id and string task id.
 */
namespace Renvevio.Request
{
    public class EmailPagingRequest : PagingRequestBase
    {
        public int ReportId { get; set; }

        public string TaskId { get; set; }
    }
}
