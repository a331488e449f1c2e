namespace Renvevio.Resources
{
    /// <summary>
    /// A column of a linked-server object. Type is the registered type and DataType the
    /// server's own type name.
    /// </summary>
    public class LinkServerObjectColumnResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string ColumnName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string DataType { get; set; }
        public bool State { get; set; }
    }
}
