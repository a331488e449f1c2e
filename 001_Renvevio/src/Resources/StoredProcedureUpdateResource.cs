namespace Renvevio.Resources
{
    /// <summary>
    /// Input for moving a stored procedure to a new position.
    /// </summary>
    public class StoredProcedureUpdateResource
    {
        public int Id { get; set; }
        public int Seq { get; set; }
    }
}
