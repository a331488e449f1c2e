namespace Renvevio.DomainModels
{
    /// <summary>
    /// Check-in state of one clustered scheduler instance.
    /// </summary>
    public class QuartzSchedulerState
    {
        public string SchedName { get; set; }
        public string InstanceName { get; set; }
        public long LastCheckInTime { get; set; }
        public long CheckinInterval { get; set; }
    }
}
