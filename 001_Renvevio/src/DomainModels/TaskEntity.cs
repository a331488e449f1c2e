namespace Renvevio.DomainModels
{
    /// <summary>
    /// A work item published from a workflow instance.
    /// </summary>
    public class TaskEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int InstanceId { get; set; }
        public string Name { get; set; }
    }
}
