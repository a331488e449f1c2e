namespace Renvevio.Resources
{
    /// <summary>
    /// Input for creating a category of Type under ParentId at position Seq.
    /// </summary>
    public class CategoryAddResource
    {
        public int ParentId { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
    }
}
