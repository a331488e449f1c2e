/*
 * Holds one timestamped log entry made of an owner id, the time it was logged and a description.
 */
using System;

namespace Renvevio.Resources {
    public class CronJobLogResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public DateTime LogDateTime { get; set; }
        public string Description { get; set; }
    }
}
