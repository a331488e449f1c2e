/*
 * Paging request for templates by category id and type; Type starts at -1.
 */
namespace Renvevio.Request
{
    public class TemplatePagingRequest : PagingRequestBase
    {
        public int Cid { get; set; }

        public int Type { get; set; } = -1;
    }
}
