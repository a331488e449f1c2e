using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A large file, with its content and storage path.
    /// </summary>
    public class LargeFileResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string FileType { get; set; }
        public int Size { get; set; }
        public byte[] Files { get; set; }
        public string Path { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
