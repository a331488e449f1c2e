namespace Renvevio.DomainModels
{
    /// <summary>
    /// Trigger that has fired and whose job is running or waiting to run.
    /// </summary>
    public class QuartzFiredTrigger
    {
        public string SchedName { get; set; }
        public string EntryId { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public string InstanceName { get; set; }
        public long FiredTime { get; set; }
        public long SchedTime { get; set; }
        public int Priority { get; set; }
        public string State { get; set; }
        public string JobName { get; set; }
        public string JobGroup { get; set; }
        public bool? NonConcurrent { get; set; }
        public bool? RequestRecovery { get; set; }
    }
}
