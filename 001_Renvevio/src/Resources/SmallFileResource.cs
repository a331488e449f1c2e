using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A small file stored in the database, with its content.
    /// </summary>
    public class SmallFileResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string FileType { get; set; }
        public int Size { get; set; }
        public byte[] Files { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
