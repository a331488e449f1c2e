/*
 * One path between workflow activities, with previous and next ids, chart keys, message text,
 * flags and the data transfers it carries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class WorkFlowDirectionResource
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int PrevId { get; set; }

        public int NextId { get; set; }

        /// <summary>
        /// JSON skips Condition, so only RawCondition is read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public string Condition { get; set; }

        public string RawCondition { get; set; }

        public bool SendData { get; set; }

        public bool Distinct { get; set; }

        public string Message { get; set; }

        public string Text { get; set; }

        public int Key { get; set; }

        public int From { get; set; }

        public int To { get; set; }

        public IList<WorkFlowDataTransferResource> DataTransfers { get; set; }
    }
}
