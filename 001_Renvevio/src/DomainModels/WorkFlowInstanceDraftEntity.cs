using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A workflow instance saved as a draft by its creator.
    /// </summary>
    public class WorkFlowInstanceDraftEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int ComId { get; set; }
        public int? UserDept { get; set; }
        public string InstanceName { get; set; }
        public int Creator { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
