using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// When a scheduled job starts: from StartTime on, by its cron expression.
    /// </summary>
    public class CronJobTriggerEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string CronExpression { get; set; }
        public DateTime StartTime { get; set; }
    }
}
