/*
 * Response envelope serialized as retcode, msg and data. The single-argument constructor signals
 * success with code 0 and the message "success", while Error builds a failure with code -1 and
 * optional data.
 */
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class DataResult
    {
        public static DataResult Error(string message, object data = null)
        {
            return new DataResult(-1, message, data);
        }

        public DataResult(object data)
        {
            Data = data;
            RetCode = 0;
            Message = "success";
        }

        public DataResult(int retCode, string message, object data = null)
        {
            RetCode = retCode;
            Message = message;
            Data = data;
        }

        [JsonProperty("retcode")]
        public int RetCode { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }
}
