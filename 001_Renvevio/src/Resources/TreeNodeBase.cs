namespace Renvevio.Resources
{
    /// <summary>
    /// Common part of the tree nodes sent to clients. NodeType tells the kinds of node apart;
    /// subclasses may fix it by overriding the getter.
    /// </summary>
    public class TreeNodeBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Owner { get; set; }
        public int ParentId { get; set; }
        public virtual string NodeType { get; set; }
    }
}
