namespace Renvevio.Resources
{
    /// <summary>
    /// Output column of a combined view. RowState starts at 2 (unchanged).
    /// </summary>
    public class ViewCombineFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public int OrderBy { get; set; }
        public int RowState { get; set; } = 2;
    }
}
