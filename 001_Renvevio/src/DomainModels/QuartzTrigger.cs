/*
 * A plain property bag for one stored trigger. It points to its job through JobName and JobGroup,
 * and can name a QuartzCalendar through CalendarName.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// Row of the scheduler's triggers table; times are ticks.
    /// </summary>
    public class QuartzTrigger
    {
        public string SchedName { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public string JobName { get; set; }
        public string JobGroup { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// NextFireTime and PrevFireTime may be null when no time is stored, while StartTime always
        /// holds a value.
        /// </summary>
        public long? NextFireTime { get; set; }
        public long? PrevFireTime { get; set; }
        public int? Priority { get; set; }
        public string TriggerState { get; set; }
        /// <summary>
        /// TriggerState and TriggerType are free strings, and nothing here limits their values.
        /// </summary>
        public string TriggerType { get; set; }
        public long StartTime { get; set; }
        public long? EndTime { get; set; }
        public string CalendarName { get; set; }
        public int? MisfireInstr { get; set; }
        public byte[] JobData { get; set; }
    }
}
