/*
 * Paging request for information items by owner and timing value.
 */
namespace Renvevio.Request
{
    public class InformationPagingRequest : PagingRequestBase
    {
        public int Owner { get; set; }

        public int Timing { get; set; }
    }
}
