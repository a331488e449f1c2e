namespace Renvevio.Resources
{
    /// <summary>
    /// A source table of a combined view with its own filter. Only RawFilter travels.
    /// </summary>
    public class ViewCombineSourceResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public string TableName { get; set; }
        public string NativeName { get; set; }
        public string RawFilter { get; set; }
    }
}
