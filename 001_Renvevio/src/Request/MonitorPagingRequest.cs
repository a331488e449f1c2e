namespace Renvevio.Request
{
    /// <summary>
    /// Plain paging for monitors.
    /// </summary>
    public class MonitorPagingRequest : PagingRequestBase
    {
        /// <summary>
        /// Only tokens that have not expired yet.
        /// </summary>
        public bool Refresh { get; set; }
    }
}
