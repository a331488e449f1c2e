/*
 * A plain property bag of extra settings for triggers whose values don't fit the fixed trigger
 * shapes. It offers numbered slots of each kind, plus a time zone, and has no behavior of its own.
 */
namespace Renvevio.DomainModels
{
    /// <summary>
    /// Extra string, number, decimal and flag properties of a trigger.
    /// </summary>
    public class QuartzSimpropTrigger
    {
        public string SchedName { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public string StrProp1 { get; set; }
        public string StrProp2 { get; set; }
        public string StrProp3 { get; set; }
        /// <summary>
        /// Every number and flag slot is nullable, so a slot a trigger leaves unused reads as null
        /// rather than 0 or false.
        /// </summary>
        public int? IntProp1 { get; set; }
        public int? IntProp2 { get; set; }
        public long? LongProp1 { get; set; }
        public long? LongProp2 { get; set; }
        public decimal? DecimalProp1 { get; set; }
        public decimal? DecimalProp2 { get; set; }
        public bool? BoolProp1 { get; set; }
        public bool? BoolProp2 { get; set; }
        public string TimeZoneId { get; set; }
    }
}
