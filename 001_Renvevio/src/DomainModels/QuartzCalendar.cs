namespace Renvevio.DomainModels
{
    /// <summary>
    /// Serialized calendar of the scheduler.
    /// </summary>
    public class QuartzCalendar
    {
        public string SchedName { get; set; }
        public string CalendarName { get; set; }
        public byte[] Calendar { get; set; }
    }
}
