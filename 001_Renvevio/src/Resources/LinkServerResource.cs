namespace Renvevio.Resources
{
    /// <summary>
    /// A linked database server: where it is, how to log in and whether it is in use.
    /// </summary>
    public class LinkServerResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public int Type { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public bool Anonymous { get; set; }
        public string LoginName { get; set; }
        public string LoginPassword { get; set; }
        public bool State { get; set; }
        public bool LocalDb { get; set; }
        public int ParentId { get; set; }
        public string Note { get; set; }
    }
}
