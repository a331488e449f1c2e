namespace Renvevio.Resources
{
    /// <summary>
    /// One part of an advanced serial-number spec, in Seq order. Type 1 is the counter part and
    /// Type 2 a time part.
    /// </summary>
    public class DataSpecSerialRuleResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Value { get; set; }
        public int SeqLength { get; set; }
        public int NumberType { get; set; }
        public int DateType { get; set; }
        public int Seq { get; set; }
    }
}
