namespace Renvevio.Resources
{
    /// <summary>
    /// A template as one item of a category list; SheetType is filled after mapping.
    /// </summary>
    public class ShortItemResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int SheetType { get; set; }
    }
}
