/*
 * Holds the fields of SmallFileResource except the Files content bytes; CreateDate is nullable, so
 * an entry may come without a creation date.
 */
using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A small file without its content.
    /// </summary>
    public class ShortSmallFileResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string FileType { get; set; }
        public int Size { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
