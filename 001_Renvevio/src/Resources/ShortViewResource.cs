using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A plain or combined view as listed.
    /// </summary>
    public class ShortViewResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public bool Distinct { get; set; }
        public string Creator { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
