namespace Renvevio.DomainModels
{
    /// <summary>
    /// Trigger group that is paused.
    /// </summary>
    public class QuartzPausedTriggerGrps
    {
        public string SchedName { get; set; }
        public string TriggerGroup { get; set; }
    }
}
