namespace Renvevio.DomainModels
{
    /// <summary>
    /// Cron expression of a cron trigger.
    /// </summary>
    public class QuartzCronTrigger
    {
        public string SchedName { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public string CronExpression { get; set; }
        public string TimeZoneId { get; set; }
    }
}
