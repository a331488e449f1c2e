/*
 * Pairs an optional spec id and name with an optional field id and name, plus a uniqueness flag.
 */
namespace Renvevio.Resources
{
    public class DataFieldSpecResource
    {
        public int? SpecId { get; set; }
        public string SpecName { get; set; }

        public int? FieldId { get; set; }
        public string FieldName { get; set; }
        public bool Unique { get; set; }
    }

}
