namespace Renvevio.Resources
{
    /// <summary>
    /// Output column of a view. OrderBy carries the sort order; RowState starts at 2 (unchanged).
    /// </summary>
    public class ViewFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public string RawExpression { get; set; }
        public int Seq { get; set; }
        public int Type { get; set; }
        public int OrderBy { get; set; }
        public int RowState { get; set; } = 2;
    }
}
