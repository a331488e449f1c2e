namespace Renvevio.Interfaces
{
    /// <summary>
    /// A field that a front-end sort key maps to; Revert turns the sort direction around.
    /// </summary>
    public class MappedProperty
    {
        public string Name { get; set; }

        public bool Revert { get; set; }
    }
}
