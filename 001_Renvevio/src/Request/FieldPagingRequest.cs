/*
 * Paging request for fields with only the shared paging fields.
 */
namespace Renvevio.Request
{
    public class FieldPagingRequest : PagingRequestBase
    {
    }
}
