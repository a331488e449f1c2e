/*
 * Tree-specification relation type, adding no members to TableRelationEntity.
 */
namespace Renvevio.DomainModels
{
    public class DataSpecTreeRelationEntity : TableRelationEntity
    {
    }
}
