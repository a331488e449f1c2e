/*
 * Paging request for the permissions of one template id.
 */
namespace Renvevio.Request
{
    public class TemplatePermissionPagingRequest : PagingRequestBase
    {
        public int Id { get; set; }
    }
}
