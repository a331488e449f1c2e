namespace Renvevio.DomainModels
{
    /// <summary>
    /// A circulation (forwarding) record of a workflow instance: who received it and to whom it
    /// went. Not yet mapped to a table.
    /// </summary>
    public class WorkFlowBackForwardEntity : NotificationEntityBase
    {
        public string InstanceId { get; set; }
        public int ReceiveUid { get; set; }
        public int ToUid { get; set; }
    }
}
