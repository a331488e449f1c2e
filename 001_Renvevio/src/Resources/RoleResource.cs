namespace Renvevio.Resources
{
    /// <summary>
    /// A role with its owner, order and state.
    /// </summary>
    public class RoleResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public int Owner { get; set; }
    }
}
