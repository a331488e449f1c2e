/*
 * Paging request for link servers with only the shared paging fields.
 */
namespace Renvevio.Request
{
    public class LinkServerPagingRequest : PagingRequestBase
    {
    }
}
