namespace Renvevio.Resources
{
    /// <summary>
    /// The department fields a patch may change: name, parent and position.
    /// </summary>
    public class DepartmentUpdateResource
    {
        public string Name { get; set; }
        public int ParentId { get; set; }
        public int Seq { get; set; }
    }
}
