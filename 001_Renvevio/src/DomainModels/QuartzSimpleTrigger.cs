/*
 * A plain property bag for one stored simple trigger, with no behavior of its own.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// Repeat settings of a simple trigger.
    /// </summary>
    public class QuartzSimpleTrigger
    {
        /// <summary>
        /// These three name the trigger, matching the same three properties in QuartzTrigger.
        /// </summary>
        public string SchedName { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public int RepeatCount { get; set; }
        public long RepeatInterval { get; set; }
        public int TimesTriggered { get; set; }
    }
}
