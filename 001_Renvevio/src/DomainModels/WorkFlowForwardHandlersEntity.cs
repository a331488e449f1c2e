using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A handler a workflow task was forwarded to.
    /// </summary>
    public class WorkFlowForwardHandlersEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int ComId { get; set; }
        public string FullName { get; set; }
        public int Status { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
