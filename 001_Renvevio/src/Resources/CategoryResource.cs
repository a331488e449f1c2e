namespace Renvevio.Resources
{
    /// <summary>
    /// A category node: its parent, position and full path.
    /// </summary>
    public class CategoryResource
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public string FullPath { get; set; }
    }
}
