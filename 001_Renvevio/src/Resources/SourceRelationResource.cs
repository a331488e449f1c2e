namespace Renvevio.Resources
{
    /// <summary>
    /// Join between two source tables. Only RawCondition travels; the plain condition is rebuilt
    /// from it on the server.
    /// </summary>
    public class SourceRelationResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int LeftTableId { get; set; }
        public string LeftTableName { get; set; }
        public string LeftNativeName { get; set; }
        public string Operator { get; set; }
        public int RightTableId { get; set; }
        public string RightTableName { get; set; }
        public string RightNativeName { get; set; }
        public string RawCondition { get; set; }
    }
}
