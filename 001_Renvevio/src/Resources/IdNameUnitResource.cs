namespace Renvevio.Resources
{
    /// <summary>
    /// An id and name pair, such as a role, user or field picked in a list.
    /// </summary>
    public class IdNameUnitResource
    {
        public int? Id { get; set; }

        public string Name { get; set; }
    }
}
