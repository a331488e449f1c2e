/*
 * Paging request for warnings with only the shared paging fields.
 */
namespace Renvevio.Request
{
    public class WarningPagingRequest : PagingRequestBase
    {
    }
}
