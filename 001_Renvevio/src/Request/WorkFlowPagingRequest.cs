/*
 * Paging request for workflows by category, type and activity; the last two start at -1.
 */
namespace Renvevio.Request
{
    public class WorkFlowPagingRequest : PagingRequestBase
    {
        public int Cid { get; set; }

        public int Type { get; set; } = -1;

        public int Activity { get; set; } = -1;
    }
}
