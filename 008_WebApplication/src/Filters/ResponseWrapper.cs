using Newtonsoft.Json;

namespace WebApplication.Filters
{
    /// <summary>
    /// Error envelope the known-exception filter answers with: retcode -1 and the message, as
    /// DataResult writes its errors.
    /// </summary>
    public class ResponseWrapper<T>
    {
        public ResponseWrapper(T message)
        {
            Message = message;
        }

        [JsonProperty("retcode")]
        public int RetCode { get; set; } = -1;

        [JsonProperty("msg")]
        public T Message { get; set; }
    }
}
