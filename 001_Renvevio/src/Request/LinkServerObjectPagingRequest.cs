/*
 * Paging request for link server objects under one owner.
 */
namespace Renvevio.Request
{
    public class LinkServerObjectPagingRequest : PagingRequestBase
    {
        public int Owner { get; set; }
    }
}
