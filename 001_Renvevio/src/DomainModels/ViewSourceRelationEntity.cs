namespace Renvevio.DomainModels
{
    /// <summary>
    /// A join between two sources of a view.
    /// </summary>
    public class ViewSourceRelationEntity : TableRelationEntity
    {
    }
}
