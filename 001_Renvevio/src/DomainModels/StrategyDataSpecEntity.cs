/*
 * Links a specification by SpecId to a strategy index id, with sequence, type, format, single
 * flag, prefix, placeholder, padding and text style settings.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class StrategyDataSpecEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        /// <summary>
        /// Name is [NotMapped], so it is not stored with the row.
        /// </summary>
        [NotMapped]
        public string Name { get; set; }
        public int Seq { get; set; }
        public string IndexId { get; set; }
        public int SpecId { get; set; }
        public int Type { get; set; }
        public int Format { get; set; }
        public bool Single { get; set; }
        public string Prefix { get; set; }
        public string Placeholder { get; set; }
        public int Padding { get; set; }
        public string TextStyle { get; set; }
    }
}
