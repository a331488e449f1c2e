/*
 * Describes one node of a cron job with a name, type, state, sequence number and target id, and
 * carries a DepartmentSyncRequest as its request payload.
 */
using Renvevio.Request;

namespace Renvevio.Resources {
    public class CronJobNodeResource {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }

        public int TargetId { get; set; }

        public DepartmentSyncRequest Request { get; set; }
    }
}
