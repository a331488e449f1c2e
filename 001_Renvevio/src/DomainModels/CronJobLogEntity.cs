using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One entry of a scheduled job's run log.
    /// </summary>
    public class CronJobLogEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public DateTime LogDateTime { get; set; }
        public string Description { get; set; }
    }
}
