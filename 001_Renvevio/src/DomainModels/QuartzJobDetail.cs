/*
 * A plain property bag for one stored job, with no behavior of its own. JobData keeps the job's
 * data as raw bytes.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// Row of the scheduler's job details table.
    /// </summary>
    public class QuartzJobDetail
    {
        /// <summary>
        /// SchedName, JobName and JobGroup together name the job. QuartzTrigger points at a job
        /// through the same JobName and JobGroup.
        /// </summary>
        public string SchedName { get; set; }
        public string JobName { get; set; }
        public string JobGroup { get; set; }
        public string Description { get; set; }
        public string JobClassName { get; set; }
        public bool Durable { get; set; }
        public bool NonConcurrent { get; set; }
        public bool UpdateData { get; set; }
        public bool RequestRecovery { get; set; }
        public byte[] JobData { get; set; }
    }
}
