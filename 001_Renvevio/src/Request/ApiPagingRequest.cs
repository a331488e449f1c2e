/*
 * Paging request that adds a long Owner to the shared paging fields.
 */
namespace Renvevio.Request
{
    public class ApiPagingRequest : PagingRequestBase
    {
        public long Owner { get; set; }
    }
}
