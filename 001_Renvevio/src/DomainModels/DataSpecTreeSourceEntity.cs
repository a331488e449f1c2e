/*
 * Tree-specification source type, adding no members to TableSourceEntity.
 */
namespace Renvevio.DomainModels
{
    public class DataSpecTreeSourceEntity : TableSourceEntity
    {
    }
}
