/*
 * One handling record of a task: who dealt with it, how and when, and the description and opinions
 * given.
 */
using System;

namespace Renvevio.Resources
{
    public class WorkFlowTaskLogResource
    {
        public string Name { get; set; }

        public string TaskId { get; set; }

        public string InstanceId { get; set; }

        public int ActivityId { get; set; }

        public short DealType { get; set; }

        public int DealUser { get; set; }

        public string Handler { get; set; }

        /// <summary>
        /// DealDate is nullable, so a log entry may have no handling time.
        /// </summary>
        public DateTime? DealDate { get; set; }

        public string Description { get; set; }

        public string SubmissionOpinion { get; set; }

        public string OpinionNote { get; set; }
    }

}
