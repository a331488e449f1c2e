using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A scheduled job: its steps (Nodes) run in order when one of its triggers fires.
    /// ExecutionState is negative while the job runs (see CronJobExecutionState).
    /// </summary>
    public class CronJobEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public int Type { get; set; }
        public string CronExpression { get; set; }
        public int ExecutionState { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public string LastExecutionState { get; set; }
        public int Executor { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        [NotMapped]
        public string ExecutorName { get; set; }
        [NotMapped]
        public IList<CronJobNodeEntity> Nodes { get; set; }
        [NotMapped]
        public IList<CronJobTriggerEntity> Triggers { get; set; }
    }
}
