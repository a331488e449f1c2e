using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A remote table registered for use: the local sheet and view it maps to, and how its data
    /// is collected.
    /// </summary>
    public class LinkServerObjectRegistration : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int SheetId { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string View { get; set; }
        public string Table { get; set; }
        public bool State { get; set; }
        public string Schema { get; set; }
        public bool Collect { get; set; }
        public int Mode { get; set; }
        public string Schedule { get; set; }
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public string Select { get; set; }

        [NotMapped]
        public IList<LinkServerObjectColumns> Columns { get; set; }
    }
}
