/*
 * Serial-number specification with Type 4. It holds the prefix, sequence length and start, and the
 * reuse and state flags. Unlike the other specification entities here, it does not derive from
 * NotificationEntityBase.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecSerialEntity
    {
        public int Type { get; set; } = 4;

        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string? Prefix { get; set; }
        public int? SystemType { get; set; }
        public int? DateType { get; set; }
        /// <summary>
        /// SeqLength and SeqStart are plain ints with no range check in this class.
        /// </summary>
        public int SeqLength { get; set; }
        public int SeqStart { get; set; }
        public bool IsSaveActive { get; set; }
        public bool Reuse { get; set; }
        public int ReuseType { get; set; }
        public bool State { get; set; }
        public bool Advanced { get; set; }
        public int CreateUser { get; set; }
        
        [NotMapped]
        public string? Creator { get; set; }
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Rules are not stored with this row and stay null until filled separately.
        /// </summary>
        [NotMapped]
        public ICollection<DataSpecSerialRuleEntity>? Rules { get; set; }

        [NotMapped]
        public int SpecId { get; set; }
    }
}
