namespace Renvevio.DomainModels
{
    /// <summary>
    /// A table or view found on a linked server, with its registration state when it is
    /// registered (Id is 0 otherwise). Not stored.
    /// </summary>
    public class LinkServerObject
    {
        public int Id { get; set; }
        public string Catalog { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string Type { get; set; }
        public string Schema { get; set; }
        public bool State { get; set; }
        public bool Collect { get; set; }
    }
}
