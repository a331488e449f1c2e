namespace Renvevio.Resources
{
    /// <summary>
    /// A user-defined data type: a base type with its length, scale, default and match pattern.
    /// </summary>
    public class DataTypeResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int BaseType { get; set; }
        public int Length { get; set; }
        public int? Scale { get; set; }
        public string Default { get; set; }
        public string Match { get; set; }
        public string Comment { get; set; }
        public bool State { get; set; }
    }
}
