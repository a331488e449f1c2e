using System.Data;

namespace Renvevio.Resources
{
    /// <summary>
    /// One column of a fixed grid structure: its position, display flag, data type and names.
    /// </summary>
    public class PropertyEntry
    {
        public int Id { get; set; }
        public int Seq { get; set; }
        public bool Display { get; set; }
        public DbType DataType { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
    }
}
