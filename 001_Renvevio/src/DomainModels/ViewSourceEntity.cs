namespace Renvevio.DomainModels
{
    /// <summary>
    /// A data sheet a view reads from.
    /// </summary>
    public class ViewSourceEntity : TableSourceEntity
    {
    }
}
