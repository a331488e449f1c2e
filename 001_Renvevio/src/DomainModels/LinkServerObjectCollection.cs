using System;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Result of the last data collection of a registered remote table.
    /// </summary>
    public class LinkServerObjectCollection : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int State { get; set; }
        public DateTime? CollectedTime { get; set; }
    }
}
