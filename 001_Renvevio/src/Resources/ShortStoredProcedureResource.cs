namespace Renvevio.Resources
{
    /// <summary>
    /// A stored procedure as listed for a form.
    /// </summary>
    public class ShortStoredProcedureResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
    }
}
