namespace Renvevio.Resources
{
    /// <summary>
    /// A strategy category as sent by the designer.
    /// </summary>
    public class StrategyCategoryResource
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
    }
}
