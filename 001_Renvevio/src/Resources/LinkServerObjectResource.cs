using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A table or view of a linked server and, once registered, the columns taken from it.
    /// </summary>
    public class LinkServerObjectResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int SheetId { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string Schema { get; set; }
        public bool State { get; set; }
        public IList<LinkServerObjectColumnResource> Columns { get; set; }
    }
}
