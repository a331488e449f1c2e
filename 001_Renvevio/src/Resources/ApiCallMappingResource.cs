namespace Renvevio.Resources
{
    /// <summary>
    /// Maps one value of an API call's result, found at Location, onto form field FieldId.
    /// </summary>
    public class ApiCallMappingResource
    {
        public long Id { get; set; }
        public long Owner { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public int Type { get; set; }
        public int FieldId { get; set; }
    }
}
