/*
 * Stored rule row of a serial specification. Unlike the specification entities, its Type has no
 * default and starts at 0.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecSerialRuleEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string? Value { get; set; }
        public int SeqLength { get; set; }
        public int NumberType { get; set; }
        public int DateType { get; set; }
        public int Seq { get; set; }
    }
}
