namespace Renvevio.Resources
{
    /// <summary>
    /// Collection settings of a registered linked-server object. Only RawFilter travels.
    /// </summary>
    public class LinkServerObjectCollectionResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public bool Collect { get; set; }
        public int Mode { get; set; }
        public string Schedule { get; set; }
        public string RawFilter { get; set; }
    }
}
