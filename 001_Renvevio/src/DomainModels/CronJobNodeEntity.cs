using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.Request;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One step of a scheduled job. Type is a CronJobType; a department sync step keeps its
    /// request serialized in Body.
    /// </summary>
    public class CronJobNodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public int Type { get; set; }
        public int TargetId { get; set; }
        public byte[] Body { get; set; }

        /// <summary>
        /// Body read back as a request; not stored.
        /// </summary>
        [NotMapped]
        public DepartmentSyncRequest Request { get; set; }
    }
}
