namespace Renvevio.DomainModels
{
    /// <summary>
    /// Named row lock of the scheduler.
    /// </summary>
    public class QuartzLock
    {
        public string SchedName { get; set; }
        public string LockName { get; set; }
    }
}
