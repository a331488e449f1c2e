namespace Renvevio.Resources
{
    /// <summary>
    /// The expression that fills one output column of a combined view from one source table.
    /// Only RawExpression travels.
    /// </summary>
    public class ViewCombineFillResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int TableId { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public string RawExpression { get; set; }
        public int RowState { get; set; } = 2;
    }
}
