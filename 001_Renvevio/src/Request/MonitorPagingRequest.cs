namespace Renvevio.Request
{
    /// <summary>
    /// Plain paging for monitors.
    /// </summary>
    public class MonitorPagingRequest : PagingRequestBase
    {
    }
}
