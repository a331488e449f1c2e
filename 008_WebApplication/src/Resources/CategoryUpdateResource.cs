namespace Renvevio.Resources
{
    /// <summary>
    /// The patchable part of a category: a rename, a move or a new position.
    /// </summary>
    public class CategoryUpdateResource
    {
        public int ParentId { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
    }
}
