/*
 * Paging request that adds a template id to the shared paging fields.
 */
namespace Renvevio.Request
{
    public class ControlPagingRequest: PagingRequestBase
    {
        public int TemplateId { get; set; }
    }
}
