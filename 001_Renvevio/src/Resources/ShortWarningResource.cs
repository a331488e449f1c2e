/*
 * Short form of a warning for lists: name, Seq, on/off State, and who created it and when, the
 * date being optional.
 */
using System;

namespace Renvevio.Resources
{
    public class ShortWarningResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public string CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
