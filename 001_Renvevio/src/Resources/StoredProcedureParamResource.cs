namespace Renvevio.Resources
{
    /// <summary>
    /// One parameter of a stored procedure or action node. Only RawExpression travels; the
    /// expression is rebuilt from it on the server.
    /// </summary>
    public class StoredProcedureParamResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Length { get; set; }
        public int Seq { get; set; }
        public string RawExpression { get; set; }
    }
}
