/*
 * Compact cron job record with name, state, type, order, the time and state of its last run, and
 * creator with creation date, but without triggers or nodes.
 */
using System;

namespace Renvevio.Resources {
    public class ShortCronJobResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }

        public DateTime LastExecutionTime { get; set; }
        public string LastExecutionState { get; set; }

        public string Creator { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
