/*
 * Represents a complete cron job: its name, state, type and order, a cron expression, the time and
 * outcome of its last run, the executor id with its display name, and the lists of triggers and
 * nodes it holds.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources {
    public class CronJobResource {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public string CronExpression { get; set; }

        public DateTime LastExecutionTime { get; set; }
        public string LastExecutionState { get; set; }

        public int Executor { get; set; }
        public string ExecutorName { get; set; }

        public IList<CronJobTriggerResource> Triggers { get; set; }
        public IList<CronJobNodeResource> Nodes { get; set; }
    }
}
