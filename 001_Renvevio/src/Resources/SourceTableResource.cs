namespace Renvevio.Resources
{
    /// <summary>
    /// A table taking part in a query, with its display and native names.
    /// </summary>
    public class SourceTableResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public string TableName { get; set; }
        public string NativeName { get; set; }
    }
}
