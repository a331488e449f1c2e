/*
 * Holds one cron job trigger made of an owner id, a type, a start time and a cron expression.
 */
using System;

namespace Renvevio.Resources {
    public class CronJobTriggerResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public DateTime StartTime { get; set; }
        public string CronExpression { get; set; }
    }
}
