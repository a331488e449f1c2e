namespace Renvevio.DomainModels
{
    /// <summary>
    /// A process step published from a workflow instance.
    /// </summary>
    public class ProcessEntity : NotificationEntityBase
    {
        public int Id { get; set; }
    }
}
