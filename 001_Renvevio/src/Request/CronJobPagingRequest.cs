/*
 * Paging request for cron jobs with only the shared paging fields.
 */
namespace Renvevio.Request
{
    public class CronJobPagingRequest : PagingRequestBase
    {
    }
}
